/*
 * Shows a modal window that renders an imported CFDI into a PDF, writes it to a uniquely named
 * Temp file and displays it in an embedded WebView2 browser, with a button to view the raw XML.
 * The constructor builds the layout, hooks Loaded to start LoadPdf, and hooks Closed to dispose
 * the browser and delete the temporary file. Show creates, positions and opens the window. LoadPdf
 * limits the browser to that one file and reports progress and failures in the bottom status line.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Web.WebView2.Core;

namespace ControlCfdiFiscal;

internal sealed class CfdiSourcePreviewWindow : Window
{
    private readonly ImportedDocument source;
    /// <summary>
    /// Set only once LoadPdf chooses the PDF path; null means there is nothing to delete on close.
    /// </summary>
    private string? temporaryPdf;
    private readonly TextBlock status = new()
    {
        Text = "Preparando representación del XML…",
        Margin = new Thickness(8),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new();

    private CfdiSourcePreviewWindow(Window owner, ImportedDocument source)
    {
        this.source = source;
        Owner = owner;
        Title = "Factura PDF del XML - " + source.Document.Uuid;
        Width = 1100; Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(7) };
        Content = root;
        WrapPanel commands = new();
        DockPanel.SetDock(commands, Dock.Top);
        root.Children.Add(commands);
        Button xml = new() { Content = "Ver XML original", MinHeight = 28,
            Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(0, 0, 7, 0) };
        // Decodes the stored original bytes as UTF-8 for display, whatever encoding the XML
        // declares.
        xml.Click += (_, _) => FiscalUi.Details(this, "XML original - " + source.FileName,
                Encoding.UTF8.GetString(source.OriginalXml));
        commands.Children.Add(xml);
        commands.Children.Add(new TextBlock { Text =
            "Representación local del comprobante. No consulta vigencia SAT ni cambia el XML.",
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        // The status line and command bar are docked before the browser is added, so the browser,
        // as the last child, fills the remaining space.
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        root.Children.Add(browser);
        // Rendering starts only once the window has loaded, not in the constructor.
        Loaded += async (_, _) => await LoadPdf();
        Closed += (_, _) =>
        {
            browser.Dispose();
            // Delete failures are ignored, which leaves the file in Temp. If the window closes
            // before LoadPdf sets the path, nothing is deleted.
            if (temporaryPdf is not null)
                try { File.Delete(temporaryPdf); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
        };
    }

    internal static void Show(Window owner, ImportedDocument source)
    {
        CfdiSourcePreviewWindow window = new(owner, source);
        LocalQaSession.Position(window);
        // ShowDialog blocks until the window closes, so Show returns only after the Closed cleanup
        // has run.
        window.ShowDialog();
    }

    private async Task LoadPdf()
    {
        try
        {
            // Rendering runs on a thread-pool thread so the UI stays responsive; it cannot be
            // cancelled.
            byte[] pdf = await Task.Run(() =>
                CfdiInvoicePdfRenderer.Render(source, CancellationToken.None));
            string directory = Path.Combine(Path.GetTempPath(), "ControlCfdiFiscal",
                "FacturaPreview");
            Directory.CreateDirectory(directory);
            // A new GUID name, 32 hex digits with no hyphens in "N" format, keeps concurrent
            // previews from sharing or overwriting a file.
            temporaryPdf = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pdf");
            await File.WriteAllBytesAsync(temporaryPdf, pdf);
            // The path is set before the browser initializes, so temporaryPdf is ready when the
            // navigation filter compares against it.
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // The browser hosts only the locally generated PDF. New window
            // requests must not open Edge or a generic Windows handler.
            browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            // Compares the full local path of a file URI case-insensitively with temporaryPdf.
            // Non-file URIs, unparsable URIs and any other path are cancelled.
            browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Only the locally generated PDF may load inside the owned
                // fiscal preview window. Other categories must remain blocked.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) || !uri.IsFile
                    || !Path.GetFullPath(uri.LocalPath).Equals(temporaryPdf,
                           StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            // Subscribed before Navigate so the first navigation's result updates the status.
            browser.CoreWebView2.NavigationCompleted += (_, e) => status.Text =
                e.IsSuccess
                    ? "Factura PDF del UUID " + source.Document.Uuid +
                      " cargada. XML original disponible arriba."
                    : "No se pudo cargar el PDF en el visor (" +
                      e.WebErrorStatus + "). El XML original sigue disponible arriba.";
            status.Text = "Cargando PDF del UUID " + source.Document.Uuid + "...";
            // Builds the file URI from the same path the navigation filter accepts.
            browser.CoreWebView2.Navigate(new Uri(temporaryPdf).AbsoluteUri);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or FormatException or InvalidOperationException
            or System.Xml.XmlException or System.Security.Cryptography.CryptographicException
            or System.Runtime.InteropServices.COMException)
        {
            // Only the listed exception types become a status message. The window stays open and
            // the XML button stays usable.
            status.Text = "No se pudo mostrar la factura PDF de este XML: " + ex.Message +
                ". El XML original sigue disponible arriba.";
        }
    }
}
