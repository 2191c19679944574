/*
 * Shows a report string in a read-only monospaced text box, with a button row and a status line
 * docked at the bottom. Copy puts the whole text on the clipboard and reports failure in the
 * status line. When canSave is true, a second button asks for a file name and calls
 * ReconciliationTextExport.SaveNew with the report and the time the window was built. The
 * temporary flag changes only the title.
 */
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

/// <summary>
/// Read-only text of a documentary report: the payment reconciliation of the dossier, or a
/// temporary IVA allocation draft. The text can be copied; only a saved report is offered as a new TXT.
/// </summary>
public sealed class PaymentReconciliationWindow : Window
{
    public PaymentReconciliationWindow(string report, bool canSave, bool temporary)
    {
        // A null, empty or whitespace-only report throws before any UI is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(report);
        // The snapshot time is taken when the text was handed over, not when it is saved.
        var snapshotUtc = DateTimeOffset.UtcNow;
        Title = temporary ? "Borrador temporal · no guardado en el expediente" : "Conciliación documental de pagos · no es cálculo de impuestos";
        AdaptiveWindowLayout.Configure(this, 900, 720, 520, 360);
        var root = new DockPanel { Margin = new Thickness(16) };
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkSlateBlue, Margin = new Thickness(0, 8, 0, 0) };
        // Docked after actions, so the status line sits just above the button row.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        // Added last, so DockPanel's default LastChildFill gives the report all the space left by
        // the two bottom rows.
        root.Children.Add(new TextBox { Text = report, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var copy = new Button { Content = "Copiar texto", Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 0) };
        copy.Click += (_, _) =>
        {
            // A busy or failing clipboard surfaces as ExternalException, which is shown in the
            // status line instead of being thrown.
            try { Clipboard.SetText(report); status.Text = "Texto copiado. Contiene datos fiscales sin cifrar."; }
            catch (System.Runtime.InteropServices.ExternalException ex) { status.Text = "No se pudo copiar: " + ex.Message; }
        };
        actions.Children.Add(copy);
        if (canSave)
        {
            var save = new Button { Content = "Guardar como TXT nuevo…", Padding = new Thickness(10, 5, 10, 5) };
            save.Click += (_, _) =>
            {
                // OverwritePrompt is off, so the dialog gives no warning for an existing name.
                // What happens then is up to SaveNew, and its listed exceptions end up in the
                // status line.
                var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Guardar conciliación", Filter = "Texto (*.txt)|*.txt", FileName = "Conciliacion-pagos.txt", OverwritePrompt = false };
                if (dialog.ShowDialog(this) != true) return;
                try { ReconciliationTextExport.SaveNew(dialog.FileName, report, snapshotUtc); status.Text = "TXT guardado sin cifrar: " + System.IO.Path.GetFileName(dialog.FileName); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { status.Text = ex.Message; }
            };
            actions.Children.Add(save);
        }
        Content = root;
    }
}
