using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

/// <summary>
/// Host of the program's own SAT portal session (WebView2) for one automatic CIEC task. The user
/// signs in on the portal page; the automatic download then queries, requests and recovers the
/// task's packages. Closing stops the session and removes its private browser profile.
/// </summary>
internal sealed class CiecPortalWindow : Window
{
    private readonly CiecFiles files;
    private readonly CiecBrowserSession session;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    private readonly Button run = Action("Descargar automáticamente / continuar"), stop = Action("Detener"),
        resume = Action("Reanudar interrumpidas"), retry = Action("Reintentar carga del portal"),
        structure = Action("Comprobar estructura"), calendar = Action("Diagnóstico de calendario"), export = Action("Generar entrega");
    private readonly ComboBox stage = new() { ItemsSource = CiecPortalStructure.Stages, SelectedIndex = 0, Margin = new Thickness(6, 0, 0, 6) };
    private readonly CheckBox pdf = new() { Content = "Generar también PDF", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 6) };
    private CancellationTokenSource? operation;
    private bool stopping, stopped;

    internal CiecPortalWindow(CiecFiles files)
    {
        this.files = files;
        Title = $"Portal SAT · CIEC · {files.Context.Rfc} · {files.Context.From:dd/MM/yyyy} a {files.Context.To:dd/MM/yyyy} · {files.Context.DirectionLabel}";
        AdaptiveWindowLayout.Configure(this, 1100, 820, 640, 480);
        var browser = new ContentControl();
        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (UIElement item in new UIElement[] { run, stop, resume, retry, stage, structure, calendar, pdf, export }) actions.Children.Add(item);
        footer.Children.Add(status);
        footer.Children.Add(actions);
        var layout = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        layout.Children.Add(browser);
        Content = layout;
        // Events of the browser and the reception may arrive off the dispatcher.
        session = new CiecBrowserSession(this, browser, files, message => Dispatcher.BeginInvoke(() => status.Text = message));
        session.AccessChanged += Refresh;
        run.Click += async (_, _) => await Run(async token => status.Text = (await session.RunAutomaticAsync(token)).Summary);
        stop.Click += (_, _) => { operation?.Cancel(); session.CancelDownloads(); };
        resume.Click += (_, _) => session.ResumeDownloads();
        retry.Click += async (_, _) => await Run(_ => session.RetryPublicAsync());
        structure.Click += async (_, _) => await Run(async token => status.Text = "Estructura guardada sin datos fiscales: " + await session.InspectStructureAsync((string)stage.SelectedItem, token));
        calendar.Click += async (_, _) => await Run(async token => { var result = await session.InspectCalendarAsync(token); status.Text = $"Diagnóstico de calendario ({result.Code}) guardado: {result.Path}"; });
        export.Click += async (_, _) =>
        {
            if (!LicensingAccess.EnsureWork(this, files.Context.Rfc) || (pdf.IsChecked == true && !LicensingAccess.EnsurePdfOrPrint(this))) return;
            await Run(async token => status.Text = (await files.ExportOrganizedAsync(token, pdf.IsChecked == true)).Summary);
        };
        Loaded += async (_, _) =>
        {
            try { await session.StartAsync(); }
            catch (Exception ex) when (CiecBrowserSession.BrowserFailure(ex))
            {
                session.RecordStartupFailure(ex);
                status.Text = ex is CiecIsolationException ? ex.Message : "No se pudo iniciar el navegador del portal (WebView2). La tarea y sus archivos se conservan.";
            }
            Refresh();
        };
        Closing += OnClosing;
        Refresh();
    }

    private static Button Action(string caption) => new() { Content = caption, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(12, 6, 12, 6) };

    /// <summary>One operation at a time; a pause or refusal is shown as the portal step's own message.</summary>
    private async Task Run(Func<CancellationToken, Task> work)
    {
        if (operation is not null || stopping) return;
        operation = new CancellationTokenSource();
        Refresh();
        try { await work(operation.Token); }
        catch (OperationCanceledException) { status.Text = "Operación detenida; se conservan la tarea, las solicitudes y los XML recibidos."; }
        catch (CiecAutoPause pause) { status.Text = pause.Message; }
        catch (Exception ex) { status.Text = ImporterFailure.Describe(ex); }
        finally { operation.Dispose(); operation = null; Refresh(); }
    }

    private void Refresh()
    {
        var idle = operation is null && !stopping;
        run.IsEnabled = idle && session.CanAutomate;
        stop.IsEnabled = !stopping && (operation is not null || session.AutomationRunning);
        resume.IsEnabled = structure.IsEnabled = export.IsEnabled = idle;
        retry.IsEnabled = idle && session.CanRetryPublic;
        calendar.IsEnabled = idle && session.CanInspectCalendar;
    }

    /// <summary>Closing waits for the session to stop, then closes again.</summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (stopped) return;
        e.Cancel = true;
        if (stopping) return;
        stopping = true;
        operation?.Cancel();
        Refresh();
        status.Text = "Cerrando la sesión del portal; se conservan la tarea, las solicitudes y los XML.";
        try { await session.StopAsync(); }
        catch (Exception ex) when (CiecBrowserSession.BrowserFailure(ex)) { }
        stopped = true;
        Close();
    }
}
