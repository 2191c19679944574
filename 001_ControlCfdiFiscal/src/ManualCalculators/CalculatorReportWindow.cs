/*
 * Shows a calculator report snapshot as a local HTML page inside an embedded WebView2, and the
 * page controls the host through JSON web messages. Each render writes a new numbered HTML file
 * into a temp folder owned by this window and navigates to it. The page then sends a "ready"
 * message, which completes the Ready task that PDF export waits on. Sharing exports a PDF,
 * publishes it, opens the chosen WhatsApp and Gmail routes and the folder in turn, and reports
 * progress back to the page through Status. Closing the window cancels every pending wait and
 * disposes the browser.
 */
using ControlCfdiFiscal.Services;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ControlCfdiFiscal.ManualCalculators;

public sealed class CalculatorReportWindow : Window
{
    private readonly CalculatorReportSnapshot snapshot;
    private readonly bool sharing;
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 browser = new() { DefaultBackgroundColor = System.Drawing.Color.White };
    /// <summary>
    /// Folder unique to this window; it holds every generated page, the browser profile and the
    /// default PDFs, and navigation to files outside it is cancelled.
    /// </summary>
    private readonly string directory;
    private bool details;
    private bool receipt;
    private bool closed;
    private bool sendEmail;
    private bool sendWhatsApp;
    /// <summary>
    /// While true, "options" messages are ignored and extra "share" clicks are only counted, so the
    /// page is not regenerated during a share.
    /// </summary>
    private bool shareBusy;
    /// <summary>Resolves when local sharing finished or failed.</summary>
    public Task ShareCompletion { get; private set; } = Task.CompletedTask;
    public int IgnoredShareClicks { get; private set; }
    public string LastShareStatus { get; private set; } = "";
    /// <summary>
    /// Incremented on each render, so pages are named report-1.html, report-2.html and so on, and
    /// never overwrite the page being shown.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Replaced on each re-render after the first, because a completed or faulted
    /// TaskCompletionSource cannot be reset.
    /// </summary>
    private TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// When set, Share calls these instead of ExportPdfAsync and the generated file name.
    /// </summary>
    internal Func<string, Task>? PdfWriter;
    internal Func<string>? PdfPath;
    /// <summary>
    /// Passed through to the sharing helpers as the launchers for the browser and the folder.
    /// </summary>
    internal Action<string>? BrowserLaunch, FolderLaunch;
    private bool lastStatusError;
    public Task Ready => ready.Task;
    public int ActualPages { get; private set; }
    public bool ContinuationPages { get; private set; }
    public Microsoft.Web.WebView2.Wpf.WebView2 Browser => browser;
    public CalculatorReportWindow(Window? owner, CalculatorReportSnapshot result, bool includeDetails = true, bool share = false)
    {
        snapshot = result;
        sharing = share;
        details = includeDetails;
        Owner = owner;
        Title = share ? "Vista previa para enviar" : "Vista previa del reporte";
        Width = 1050;
        Height = 850;
        MinWidth = 620;
        MinHeight= 420;
        WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        directory = Path.Combine(Path.GetTempPath(), "ImportadorCfdi-ReportesV53", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        Content = browser;
        Loaded += async (_, _) =>
        {
            try
            {
                // The profile is kept inside the window's folder, so each window gets its own
                // browser user data.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(directory, "BrowserProfile"));
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.ProcessFailed += (_, e) =>
                {
                    // Only render or browser process exits fault Ready and replace the view; any
                    // other failure kind is ignored.
                    if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.RenderProcessExited or
                        CoreWebView2ProcessFailedKind.BrowserProcessExited))
                        return;
                    string message = "La vista previa no pudo continuar porque falló el proceso de WebView2 (" +
                        e.ProcessFailedKind + "). Cierra esta ventana y vuelve a intentar en un entorno donde WebView2 funcione.";
                    ready.TrySetException(new IOException(message));
                    if (!closed)
                        Content = new TextBlock
                        {
                            Text = message,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(24)
                        };
                };
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = LicensingAccess.HasPaidLicense;
                browser.CoreWebView2.NavigationStarting += (_, e) =>
                {
                    // A separator is appended before the prefix test, so a sibling folder such as
                    // "…\abcd" does not pass for directory "…\abc".
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !uri.IsFile ||
                        !Path.GetFullPath(uri.LocalPath).StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        e.Cancel = true;
                };
                browser.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    // A failed load faults Ready, so a pending ExportPdfAsync throws instead of
                    // waiting out its timeout. A cancelled or superseded navigation leaves Ready alone.
                    if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                        ready.TrySetException(new IOException("No se pudo abrir la vista previa del reporte: " + e.WebErrorStatus));
                };
                // Pop-up windows are suppressed by marking the request handled without opening
                // anything.
                browser.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                browser.CoreWebView2.WebMessageReceived += Message;
                Navigate();
            }
            catch (Exception ex)
            {
                ready.TrySetException(ex);
                Content = new TextBlock
                {
                    Text = "No se pudo abrir la vista previa: " + ex.Message,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(24)
                };
            }
        };
        // Setting closed first stops Status and ProcessFailed from touching the browser.
        // Cancelling lifetime then aborts pending PDF and route waits before the browser is
        // disposed.
        Closed += (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            ready.TrySetCanceled();
            browser.Dispose();
        };
    }
    private void Navigate()
    {
        // The first call keeps the initial source, and later calls give Ready a fresh task that
        // the new page must complete.
        if (sequence > 0)
            ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        string path = Path.Combine(directory, "report-" + (++sequence) + ".html");
        // The HTML is rebuilt from the current details, receipt and route flags, so an "options"
        // message shows up as a full reload.
        File.WriteAllText(path, CalculatorReportHtml.Build(snapshot, details, receipt, sharing, sendEmail, sendWhatsApp));
        browser.Source = new(path);
    }

    /// <summary>
    /// Async void event handler, so every failure, including a malformed message, is caught and
    /// shown through Status and never escapes.
    /// </summary>
    private async void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var json = JsonDocument.Parse(e.WebMessageAsJson);
            var msg = json.RootElement;
            string type = msg.GetProperty("type").GetString() ?? "";
            if (type is "close")
            {
                Close();
                return;
            }
            if (type is "ready")
            {
                ActualPages = msg.GetProperty("pages").GetInt32();
                ContinuationPages = msg.GetProperty("continuation").GetBoolean();
                ready.TrySetResult(true);
                return;
            }
            if (type is "options")
            {
                // A reload during sharing would replace Ready while the PDF export may still be
                // waiting on the old one.
                if (shareBusy) return;
                sendEmail = msg.GetProperty("email").GetBoolean();
                sendWhatsApp = msg.GetProperty("whatsapp").GetBoolean();
                details = msg.GetProperty("details").GetBoolean();
                receipt = msg.GetProperty("receipt").GetBoolean();
                Navigate();
            }
            else if (type is "print")
            {
                if (!LicensingAccess.EnsurePdfOrPrint(this)) return;
                browser.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            }
            else if (type is "share")
            {
                if (shareBusy) { IgnoredShareClicks++; return; }
                shareBusy = true;
                ShareCompletion = Share(msg.GetProperty("email").GetBoolean(), msg.GetProperty("whatsapp").GetBoolean());
                await ShareCompletion;
            }
        }
        catch (Exception ex) { await Status(ex.Message, true); }
    }

    /// <summary>
    /// Checks licensing, then waits up to 40 s for Ready; a faulted Ready rethrows and closing
    /// cancels. It prints 8.5×11 inch pages with backgrounds, no margins and scale 1, and a false
    /// print result or a wait over 20 s ends in an exception.
    /// </summary>
    public async Task ExportPdfAsync(string destination)
    {
        LicensingAccess.RequirePdfOrPrint();
        await Ready.WaitAsync(TimeSpan.FromSeconds(40), lifetime.Token);
        var settings = browser.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.PageWidth = 8.5;
        settings.PageHeight = 11;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
        settings.ScaleFactor = 1;
        if (!await browser.CoreWebView2.PrintToPdfAsync(Path.GetFullPath(destination), settings)
            .WaitAsync(TimeSpan.FromSeconds(20), lifetime.Token))
            throw new IOException("No se pudo guardar el PDF.");
    }

    private async Task Share(bool email, bool whatsapp)
    {
        try
        {
            if (!email && !whatsapp) { await Status("Selecciona al menos una vía.", true); return; }
            if (!LicensingAccess.EnsurePdfOrPrint(this)) return;
            // Any missing-identity text is put in front of every later status and also marks the
            // final status as an error.
            string warning = snapshot.MissingIdentity.Length > 0 ? snapshot.MissingIdentity + " Se conservará como pendiente en el reporte. " : "";
            await Status(warning + "Preparando el PDF…", warning.Length > 0, true);
            string path = PdfPath?.Invoke()
                ?? Path.Combine(directory, SafeName(snapshot) + "-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
            if (PdfWriter != null) await PdfWriter(path).WaitAsync(TimeSpan.FromSeconds(20), lifetime.Token);
            else await ExportPdfAsync(path);
            // The published path replaces the local one, so routes, folder selection and messages
            // all use the published file.
            path = SharedPdfDownloads.Publish(path, SafeName(snapshot));
            lifetime.Token.ThrowIfCancellationRequested();
            var plan = CalculatorReportSharing.Plan(snapshot, path, email, whatsapp);
            var results = new List<ReportRouteResult>();
            // WhatsApp (false) always runs before Gmail (true); the filter keeps each one only
            // when its flag is set, so email only gives just Gmail.
            foreach (bool gmail in new[] { false, true }.Where(x => x ? email : whatsapp))
            {
                await Status(warning + string.Join(" ", results.Select(x => x.Message)) +
                    " Abriendo " + (gmail ? "Gmail" : "WhatsApp") + "…", false, true);
                try
                {
                    // Each route runs off the UI thread with a 10 s limit. A timeout or failure is
                    // recorded as not opened and the remaining routes still run, while
                    // cancellation leaves the method.
                    results.Add(await Task.Run(() => CalculatorReportSharing.OpenRoute(plan, gmail, BrowserLaunch))
                        .WaitAsync(TimeSpan.FromSeconds(10), lifetime.Token));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    results.Add(new ReportRouteResult(gmail ? "Gmail" : "WhatsApp", false,
                        (gmail ? "Gmail" : "WhatsApp") + ": no respondió la apertura del navegador: " + ex.Message));
                }
            }
            lifetime.Token.ThrowIfCancellationRequested();
            string folderMessage;
            try
            {
                // Only a timeout is turned into a message here; any other failure goes to the
                // outer catch and reports the share as incomplete.
                folderMessage = await Task.Run(() => CalculatorReportSharing.SelectPdf(path, FolderLaunch))
                    .WaitAsync(TimeSpan.FromSeconds(10), lifetime.Token);
            }
            catch (TimeoutException) { folderMessage = "La carpeta no respondió. PDF: " + path; }
            // The final status is an error if any route did not open or a warning was present.
            await Status(warning + string.Join(" ", results.Select(x => x.Message)) + " " + folderMessage + " PDF: " + path,
                results.Any(x => !x.Opened) || warning.Length > 0);
        }
        catch (OperationCanceledException) when (closed)
        {
            // The disposed WebView can no longer display anything.
        }
        catch (OperationCanceledException) { await Status("Se canceló la preparación. No se abrió otra vía de envío.", true); }
        catch (Exception ex) { await Status("No se completó compartir: " + ex.Message + ". No se enviaron mensajes.", true); }
        finally
        {
            shareBusy = false;
            // Re-sends the last text with busy cleared, since an early return (for example a
            // failed license check) can leave a busy progress status showing.
            if (!closed) await Status(LastShareStatus, lastStatusError);
        }
    }
    /// <summary>
    /// The text is stored even when no browser is available, and JSON serialization turns it into a
    /// valid JavaScript string literal for the page's reportStatus call.
    /// </summary>
    public Task Status(string text, bool error = false, bool busy = false)
    {
        LastShareStatus = text;
        lastStatusError = error;
        return closed || browser.CoreWebView2 == null ? Task.CompletedTask
            : browser.CoreWebView2.ExecuteScriptAsync("window.reportStatus(" + JsonSerializer.Serialize(text) + "," +
                (error ? "true" : "false") + "," + (busy ? "true" : "false") + ")");
    }
    /// <summary>
    /// Replaces characters that are invalid in file names with '_' and keeps at most 140
    /// characters, so Title "A/B" and Period "Q1" give "A_B Q1".
    /// </summary>
    public static string SafeName(CalculatorReportSnapshot r) =>
        string.Concat((r.Title + " " + r.Period).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))[..Math.Min(140, (r.Title + " " + r.Period).Length)];
    /// <summary>
    /// Opens the window without blocking the caller, because Show is not modal.
    /// </summary>
    public static void Open(Window owner, CalculatorReportSnapshot result, bool details = true, bool sharing = false) =>
        new CalculatorReportWindow(owner, result, details, sharing).Show();
}
