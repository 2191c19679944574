/*
 * Opens the bundled HTML guide from the program folder in a WPF window hosting WebView2,
 * optionally at a hash route. Each window gets a fresh temporary browser profile folder, and
 * closing the window deletes it. Only file: navigations stay in the window; other links and
 * new-window requests go to the shell's default handler. If WebView2 setup fails, the window
 * closes and the guide opens externally instead.
 */
using System.IO;
using System.Windows;

namespace ControlCfdiFiscal.Services;

/// <summary>Opens the authored visual guide inside the application.</summary>
internal static class VisualGuide
{
    internal static string IndexPath => Path.Combine(AppContext.BaseDirectory, "Guia-Interactiva", "index.html");

    internal static void Open(Window? owner, string? route = null)
    {
        string index = IndexPath;
        // Without the guide file, only a warning is shown and no window is created.
        if (!File.Exists(index))
        {
            MessageBox.Show(owner, "No se encontró la guía visual en la carpeta del programa. Copia de nuevo el paquete completo.",
                "Guía visual", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A route is appended as a hash fragment: route "inicio" gives ".../index.html#/inicio",
        // and a null or empty route adds nothing.
        string uri = new Uri(index).AbsoluteUri + (string.IsNullOrEmpty(route) ? "" : "#/" + route);
        var window = new Window
        {
            Title = "Guía visual · Control CFDI Integral", Width = 1100, Height = 760,
            MinWidth = 600, MinHeight = 420, Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        var browser = new Microsoft.Web.WebView2.Wpf.WebView2();
        window.Content = browser;
        // A new GUID per window keeps concurrent guide windows from sharing one user data folder.
        string profile = Path.Combine(Path.GetTempPath(), "ControlCfdiIntegral-Guia", Guid.NewGuid().ToString("N"));
        // Browser setup is deferred to Loaded; its async handler catches every exception so a
        // setup failure cannot escape the event.
        window.Loaded += async (_, _) =>
        {
            try
            {
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(userDataFolder: profile);
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
                browser.CoreWebView2.NavigationStarting += (_, e) =>
                {
                    // The case-insensitive file: check keeps local pages in the window and hands
                    // any other scheme to the shell.
                    if (!e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; OpenExternal(e.Uri); }
                };
                browser.CoreWebView2.Navigate(uri);
            }
            catch (Exception)
            {
                // Fallback: the guide URI, including any route, opens in the default external
                // handler.
                window.Close();
                OpenExternal(uri);
            }
        };
        window.Closed += (_, _) =>
        {
            browser.Dispose();
            // Deletion failures are swallowed, so the profile folder can remain in the temp
            // directory.
            try { Directory.Delete(profile, recursive: true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        window.Show();
    }

    private static void OpenExternal(string uri)
    {
        // UseShellExecute lets Windows choose the application registered for the URI's scheme.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { MessageBox.Show("No se pudo abrir la guía visual: " + exception.Message, "Guía visual", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
