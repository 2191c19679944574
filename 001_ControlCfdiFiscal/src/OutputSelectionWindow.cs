/*
 * Collects a base output folder and a PDF flag for a fixed RFC and date range, then returns a
 * checked OutputScope. The folder box is read-only, so after the default is set it changes only
 * through the folder picker, which passes the pick through SatBatchOutputFolder.Normalize and may
 * post a notice in the status line. Accept checks the path with SubmissionStoragePath.Check,
 * creates the directory, builds and checks the scope, then closes the dialog. If one of the listed
 * exception types is thrown instead, Selection stays null, the message is shown and the dialog
 * stays open.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Asks where to publish the saved XML, Excel and optional PDF of one job. RFC and period come
/// from the job and are only shown; Selection is set only when the dialog closes accepted.
/// </summary>
internal sealed class OutputSelectionWindow : Window
{
    private readonly string rfc;
    private readonly DateTime from, through;
    private readonly TextBox folder = new() { IsReadOnly = true };
    private readonly CheckBox pdf = new() { Content = "También generar PDF de cada CFDI", Margin = new Thickness(0, 8, 0, 4) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };

    internal OutputScope? Selection { get; private set; }

    internal OutputSelectionWindow(string rfc, DateTime from, DateTime through)
    {
        this.rfc = rfc; this.from = from; this.through = through;
        Title = "Guardar XML y generar Excel";
        AdaptiveWindowLayout.Configure(this, 620, 400, 440, 320);
        // The same default as the batch window, so both publish into one tree of RFC folders.
        folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ImportadorCFDI", "DescargasSAT");
        var content = new StackPanel { Margin = new Thickness(18) };
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        content.Children.Add(Text($"RFC {rfc} · {from:dd/MM/yyyy} a {through:dd/MM/yyyy}", 18));
        content.Children.Add(Text("Se usan solo los paquetes ya guardados en esta PC; no se consulta al SAT. Dentro de la carpeta base cada RFC tiene carpetas por año y mes; los archivos existentes no se reemplazan."));
        content.Children.Add(Text("Carpeta base"));
        content.Children.Add(folder);
        var choose = new Button { Content = "Elegir carpeta", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 5, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
        content.Children.Add(choose);
        content.Children.Add(pdf);
        var accept = new Button { Content = "Guardar XML y generar Excel", Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 8, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        content.Children.Add(accept);
        content.Children.Add(status);
        choose.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "Carpeta base para los resultados" };
            // A cancelled or closed picker returns false or null, so the current folder and status
            // text stay as they were.
            if (dialog.ShowDialog(this) != true) return;
            // A chosen RFC, year or month folder is lifted to the base that holds the RFC folders.
            (string chosen, bool lifted) = SatBatchOutputFolder.Normalize(dialog.FolderName);
            folder.Text = chosen;
            // An empty status clears a notice left by an earlier lifted pick.
            status.Text = lifted ? "Elegiste una carpeta de RFC o periodo; se usará «" + chosen + "», donde cada RFC tiene su propia carpeta." : "";
        };
        accept.Click += (_, _) => Accept();
    }

    private static TextBlock Text(string value, double size = 13) =>
        new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };

    private void Accept()
    {
        try
        {
            // The directory is created before the scope is built, so a path that cannot be created
            // fails here and Selection is never set. CreateDirectory does nothing for a folder
            // that already exists.
            Directory.CreateDirectory(SubmissionStoragePath.Check(folder.Text));
            // IsChecked is nullable, so only an explicit tick turns on PDF output.
            Selection = new OutputScope(rfc, from, through, folder.Text, pdf.IsChecked == true).Checked();
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // Resetting Selection means a caller sees a scope only when the last accept succeeded.
            Selection = null;
            status.Text = "No se puede usar esta carpeta: " + ex.Message;
        }
    }
}
