/*
 * Edits the stored office brand: name, RFC, phone, email, a use-in-reports flag and a logo. The
 * constructor builds a scrolling form and four buttons, and each button calls OfficeBranding,
 * showing the expected exceptions in the status text so the window stays open. Fill reloads what
 * is stored and resets the pending logo choice; it runs at start and after each successful save or
 * clear. Between choosing a logo and saving, the logo field alone carries that choice.
 */
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Edits or clears the office brand that OfficeBranding keeps for the office's own reports; the
/// brand stays opt-in and reaches reports only under a paid licence.
/// </summary>
internal sealed class OfficeBrandingWindow : Window
{
    private readonly TextBox name = new() { MaxLength = 120 }, rfc = new(), phone = new() { MaxLength = 30 }, email = new() { MaxLength = 100 };
    private readonly CheckBox use = new() { Content = "Usar en mis reportes", Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock logoState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = System.Windows.Media.Brushes.DarkSlateBlue };
    // Null keeps the stored logo, an empty array removes it, anything else replaces it.
    private byte[]? logo;

    internal OfficeBrandingWindow()
    {
        Title = "Marca del despacho en reportes";
        AdaptiveWindowLayout.Configure(this, 560, 600, 420, 360);
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        panel.Children.Add(new TextBlock { Text = "Nombre, RFC, teléfono, correo y logo del despacho para el encabezado de tus reportes PDF y Excel. Sólo se usan si marcas \"Usar en mis reportes\" y tienes licencia de pago. Todo puede quedar vacío.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var (caption, box) in new[] { ("Nombre del despacho", name), ("RFC", rfc), ("Teléfono", phone), ("Correo", email) })
        {
            panel.Children.Add(new TextBlock { Text = caption, Margin = new Thickness(0, 8, 0, 3) });
            panel.Children.Add(box);
        }
        panel.Children.Add(use);
        panel.Children.Add(logoState);
        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Local helper: each call adds one button to the wrap panel, so the buttons appear in the
        // order the calls below are made.
        void Action(string caption, Action click) { var button = new Button { Content = caption, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 8, 6) }; button.Click += (_, _) => click(); actions.Children.Add(button); }
        Action("Elegir logo (PNG o JPG)", () =>
        {
            var dialog = new OpenFileDialog { Title = "Logo del despacho", Filter = "Imagen PNG o JPG|*.png;*.jpg;*.jpeg" };
            if (dialog.ShowDialog(this) != true) return;
            // The normalized bytes stay in memory only until Guardar. If reading fails, the
            // earlier pending choice is kept and only the status text changes.
            try { logo = OfficeBranding.NormalizeLogo(dialog.FileName); logoState.Text = "Logo nuevo listo para guardar."; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { status.Text = ex.Message; }
        });
        // The removal is only pending; choosing a new logo before saving replaces it again.
        Action("Quitar logo", () => { logo = []; logoState.Text = "El logo se quitará al guardar."; });
        Action("Guardar", () =>
        {
            // Fill runs only if Save did not throw, so after a failure the typed values and the
            // pending logo stay for another try. A null IsChecked counts as false.
            try { OfficeBranding.Save(new OfficeProfile(name.Text, rfc.Text, phone.Text, email.Text, use.IsChecked == true), logo); Fill("Marca guardada."); }
            catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException) { status.Text = ex.Message; }
        });
        Action("Quitar marca", () =>
        {
            // No is the default button, and any answer other than Yes leaves the brand untouched.
            if (MessageBox.Show(this, "¿Borrar nombre, datos y logo del despacho? Tus reportes saldrán sin marca.", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try { OfficeBranding.Clear(); Fill("Marca quitada; los reportes salen sin marca."); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { status.Text = ex.Message; }
        });
        panel.Children.Add(actions);
        panel.Children.Add(status);
        // The first load has no message, so the status line starts empty.
        Fill("");
    }

    /// <summary>Shows what is stored now and drops any logo choice not yet saved.</summary>
    private void Fill(string message)
    {
        var stored = OfficeBranding.Load();
        // With nothing stored, every box is emptied and the checkbox is cleared.
        name.Text = stored?.Name ?? ""; rfc.Text = stored?.Rfc ?? ""; phone.Text = stored?.Phone ?? ""; email.Text = stored?.Email ?? ""; use.IsChecked = stored?.UseInReports == true;
        logo = null;
        // This text reflects the stored logo, since the pending choice was just reset to null.
        logoState.Text = OfficeBranding.LoadLogo() is null ? "Sin logo guardado." : "Logo guardado.";
        status.Text = message;
    }
}
