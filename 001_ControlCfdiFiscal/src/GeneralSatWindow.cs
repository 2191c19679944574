/*
 * Builds, in code, a WPF window that reads an e.firma certificate or a FIEL from the saved
 * catalog, turns the chosen period into a saved SAT download job, passes that job to the runtime's
 * Connect call, refreshes a local view of its queries and exports saved packages to XML, Excel and
 * optional PDF. Manual work goes through Run, which owns the busy flag and a cancellation source.
 * Scheduled downloads use a separate scheduleBusy flag, a 30-second timer and an in-memory
 * credential that lock, logoff, revocation or close discards. UpdateButtons and UpdateScheduleView
 * recompute enabled and visible states from the shared fields after each change. A close requested
 * while either kind of work runs waits until that work finishes.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

public sealed partial class GeneralSatWindow : Window
{
    /// <summary>
    /// Supplies the job folder, the saved job and RFC pickers, job opening, catalog selection and
    /// the SAT connection; the public constructor passes null, so a default runtime is created.
    /// </summary>
    private readonly GeneralSatWindowRuntime runtime;
    /// <summary>
    /// Results of the latest connect or export. ClearWork, OpenSavedAsync and a connect that
    /// reopens an existing job reset them together, and openResults stays disabled while
    /// LastOutputFolder is null.
    /// </summary>
    internal string? LastExcelPath { get; private set; }
    internal string? LastOutputFolder { get; private set; }
    internal string? LastOutcome { get; private set; }
    /// <summary>
    /// Publications gathered from connect and export calls, appended in order. The list is cleared
    /// whenever the active work is cleared or an existing job is copied into a new execution.
    /// </summary>
    internal List<OrganizedOutputResult> PreloadOutputs { get; } = [];
    private readonly StackPanel inputs = new();
    private readonly StackPanel jobView = new();
    private readonly TextBox certificate = new() { IsReadOnly = true };
    private readonly TextBlock identity = new() { Text = "Selecciona el certificado para leer el RFC.", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Index order matters: ResolvePeriod maps 0 to the current month, 1 to the previous month, 2
    /// to the current year and 3 to the custom from/through range, and only index 3 shows the date
    /// pickers.
    /// </summary>
    private readonly ComboBox period = new() { ItemsSource = new[] { "Mes actual", "Mes anterior", "Año actual", "Desde / hasta" }, SelectedIndex = 0 };
    private readonly DatePicker from = new();
    private readonly DatePicker through = new();
    private readonly WrapPanel customDates = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock work = new() { Text = "No hay trabajo activo.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock periodLabel = new() { Text = "Periodo para un trabajo nuevo", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 7) };
    private readonly TextBlock recentResult = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox format = new() { ItemsSource = ExcelExporter.GeneralFormats, DisplayMemberPath = "Name", SelectedIndex = 0 };
    private readonly DataGrid rows = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, Height = 185 };
    private readonly Button prepare = new() { Content = "Guardar preparación" };
    private readonly Button check = new() { Content = "Comprobar llave y contraseña localmente" };
    private readonly Button refresh = new() { Content = "Actualizar vista local" };
    private readonly Button export = new() { Content = "Generar XML, Excel y PDF de lo guardado" };
    private readonly Button cancel = new() { Content = "Detener", IsEnabled = false };
    private readonly Button connect = new() { Content = "Iniciar descarga del SAT" };
    private readonly Button newJob = new() { Content = "Nuevo trabajo o periodo" };
    private readonly Button openResults = new() { Content = "Abrir carpeta de resultados" };
    private readonly CheckBox scheduleEnabled = new() { Content = "Programar descargas (opcional)", IsChecked = false };
    private readonly TextBlock scheduleOffNote = new() { Text = "Desactivado: la descarga sigue siendo manual.", FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
    private readonly Expander scheduleDetails = new() { Header = "Configurar programación", IsExpanded = false };
    /// <summary>
    /// The index is cast straight to ScheduledFrequency when saving and rebuilt from it when
    /// loading, so the order must stay daily, weekly, monthly. Index 1 shows the weekday field and
    /// index 2 the month-day field.
    /// </summary>
    private readonly ComboBox scheduleFrequency = new() { ItemsSource = new[] { "Diaria", "Semanal", "Mensual" }, SelectedIndex = 0 };
    /// <summary>
    /// The list starts on Monday, while DayOfWeek starts at Sunday = 0; LoadScheduleControls and
    /// SaveSchedule convert between the two numberings.
    /// </summary>
    private readonly ComboBox scheduleWeekday = new() { ItemsSource = new[] { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" }, SelectedIndex = 0 };
    /// <summary>
    /// Offers days 1 to 28 only, so the chosen day exists in every month; the items are boxed ints
    /// that are read back through SelectedItem.
    /// </summary>
    private readonly ComboBox scheduleMonthDay = new() { ItemsSource = Enumerable.Range(1, 28).ToArray(), SelectedIndex = 0 };
    /// <summary>
    /// Index 1 means the current month and any other index means the previous month, both when
    /// saving and when loading.
    /// </summary>
    private readonly ComboBox schedulePeriod = new() { ItemsSource = new[] { "Mes anterior", "Mes actual" }, SelectedIndex = 0 };
    /// <summary>
    /// MaxLength 5 fits HH:mm; SaveSchedule parses the text exactly with the invariant culture and
    /// rejects anything else.
    /// </summary>
    private readonly TextBox scheduleTime = new() { Text = "09:00", MaxLength = 5 };
    private readonly CheckBox scheduleIssued = new() { Content = "Emitidos", IsChecked = true, Margin = new Thickness(0, 0, 15, 0) };
    private readonly CheckBox scheduleReceived = new() { Content = "Recibidos", IsChecked = true };
    private readonly Button scheduleSave = new() { Content = "Guardar programación" };
    private readonly Button scheduleAuthorization = new() { Content = "Falta autorizar esta sesión ↗" };
    private readonly Button scheduleRevoke = new() { Content = "Cerrar autorización", IsEnabled = false };
    private readonly TextBlock scheduleSummary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock scheduleNotice = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Checks every 30 seconds whether the saved, enabled plan is due. The timer starts in the
    /// constructor and stops on Closed.
    /// </summary>
    private readonly DispatcherTimer scheduleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Plan last read or saved for the current RFC. It is null when no certificate is chosen, when
    /// the selection came from the saved catalog, or when reading the plan failed.
    /// </summary>
    private ScheduledSatPlan? savedSchedule;
    /// <summary>
    /// Created when a plan is saved, or lazily on the first eligible tick; it calls back into
    /// RunScheduledAsync for the actual download.
    /// </summary>
    private ScheduledSatRunner? scheduleRunner;
    /// <summary>
    /// Signing credential from the authorization dialog, held only in memory. RevokeSchedule
    /// disposes it, and while it is null no scheduled run can start.
    /// </summary>
    private LocalRsaCredential? scheduledCredential;
    /// <summary>
    /// Cancels the running scheduled tick and also fires after two hours; it exists only while
    /// scheduleBusy is true.
    /// </summary>
    private CancellationTokenSource? scheduleCancellation;
    /// <summary>
    /// Set while LoadScheduleControls writes the controls, so the enable checkbox handlers ignore
    /// those programmatic changes.
    /// </summary>
    private bool loadingSchedule;
    /// <summary>
    /// True while a scheduled run is in progress. It is kept apart from busy, so manual actions and
    /// schedule ticks block each other without sharing one cancellation source.
    /// </summary>
    private bool scheduleBusy;
    /// <summary>
    /// Raised only around the runtime Connect call, so any schedule tick dispatched during that
    /// call returns without starting a second download.
    /// </summary>
    private bool manualConnectedOpen;
    /// <summary>
    /// Requests revocation of the credential once the current scheduled run ends, because
    /// RevokeSchedule does not dispose it mid-run. Close, lock, revoke and a RequiresAccess result
    /// set it.
    /// </summary>
    private bool revokeAfterRun;
    /// <summary>
    /// Certificate data for the chosen RFC, read from a .cer file or taken from the saved catalog;
    /// while it is null nothing can be prepared or scheduled.
    /// </summary>
    private GeneralSatCertificateSelection? selection;
    /// <summary>
    /// Non-null when the selection came from the saved catalog. That disables the local key check
    /// and the scheduling controls, and the value is passed to the runtime Connect call together
    /// with the certificate box text.
    /// </summary>
    private string? savedVaultRfc;
    /// <summary>
    /// Store for the active job; its Active member is disposed when the window swaps or drops the
    /// store.
    /// </summary>
    private GeneralSatJobStore? store;
    private GeneralSatSavedJob? job;
    /// <summary>
    /// Cancellation source for the current Run call, cancelled by Detener or by closing the window.
    /// </summary>
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// busy guards Run and closeAfter records a deferred close. canExport and jobHasStarted cache
    /// the last RefreshAsync results for the button states.
    /// </summary>
    private bool busy, closeAfter, canExport, jobHasStarted;

    public GeneralSatWindow() : this(null)
    {
    }

    /// <summary>
    /// Builds the whole interface in code and wires its handlers; callers can pass their own
    /// runtime, and the public constructor passes none.
    /// </summary>
    internal GeneralSatWindow(GeneralSatWindowRuntime? runtime)
    {
        this.runtime = runtime ?? new GeneralSatWindowRuntime();
        Title = "SAT · Preparar periodo y abrir trabajos";
        AdaptiveWindowLayout.Configure(this, 820, 650, 480, 360);
        // A fresh NameScope is needed because Named calls RegisterName on this window for every
        // control it names.
        NameScope.SetNameScope(this, new NameScope());
        var root = new Grid { Background = Brushes.White };
        // Row 0 takes the remaining height for the scrolling content. Row 1 sizes to the footer,
        // which holds Detener and the status text so both stay visible while the content scrolls.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = root;
        ImporterWindowAccessibility.Attach(this, root);
        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 12) };
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var footer = new StackPanel { Margin = new Thickness(20, 0, 20, 14) };
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        panel.Children.Add(Text("Tus CFDI emitidos y recibidos", 25));
        panel.Children.Add(Text("FIEL: emitidos según la consulta; recibidos solo XML vigentes. Cancelaciones y cobertura total pendientes de comprobar.", 14));
        panel.Children.Add(Text("Elige tu certificado de e.firma y el periodo. Pulsa Descargar para abrir la conexión piloto al SAT, o retoma una descarga en Mis trabajos guardados.", 14));
        panel.Children.Add(inputs);
        inputs.Children.Add(Text("Certificado público de e.firma (.cer)", 14));
        Named(certificate, "GeneralSatCertificate");
        inputs.Children.Add(certificate);
        var choose = Button("Elegir certificado", async () =>
        {
            // Ignored during a scheduled run. Once a file is chosen, the schedule, work and
            // previous selection are dropped before reading, so nothing from the old certificate
            // survives a failed read.
            if (scheduleBusy) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Selecciona el certificado público .cer", Filter = "Certificado público|*.cer" };
            if (dialog.ShowDialog(this) != true) return;
            RevokeSchedule(); savedSchedule = null; LoadScheduleControls(null); ClearWork(); selection = null; savedVaultRfc = null; certificate.Text = dialog.FileName; identity.Text = "Certificado seleccionado; RFC pendiente de lectura."; UpdateButtons();
            await Run(async token =>
            {
                // The certificate is read off the UI thread against the current UTC time; if
                // reading throws, Run reports the failure and selection stays null.
                var read = await Task.Run(() => GeneralSatWorkspace.ReadCertificate(dialog.FileName, DateTimeOffset.UtcNow), token);
                // An RFC of 13 characters is shown as a physical person and any other length as a
                // moral person; the representative line appears only when the certificate carries
                // one. Loading the schedule controls last picks up any saved plan for this RFC.
                selection = read; identity.Text = "RFC para descarga: " + read.Rfc + " · " + (read.Rfc.Length == 13 ? "Persona física" : "Persona moral") + (read.RepresentativeRfc is null ? "" : "\nRFC del representante en el certificado: " + read.RepresentativeRfc + ". La descarga corresponde a la empresa.") + $"\nFecha final del certificado: {read.ValidThroughUtc.LocalDateTime:dd/MM/yyyy}. Lectura local; no acredita representación legal ni aceptación por el SAT."; status.Text = "Certificado leído. Elige el periodo para preparar ambos sentidos."; LoadScheduleControls(read.Rfc);
            });
        });
        inputs.Children.Add(choose);
        var savedRfcs = Button("Mis RFC guardados", () => { OpenSavedRfcs(); return Task.CompletedTask; });
        Named(savedRfcs, "GeneralSatSavedRfcs");
        inputs.Children.Add(savedRfcs);
        inputs.Children.Add(identity);
        inputs.Children.Add(periodLabel);
        Named(period, "GeneralSatPeriod");
        inputs.Children.Add(period);
        customDates.Children.Add(Text("Desde")); Named(from, "GeneralSatFrom"); customDates.Children.Add(from);
        customDates.Children.Add(Text("Hasta")); Named(through, "GeneralSatThrough"); customDates.Children.Add(through);
        inputs.Children.Add(customDates);
        // Once a job is loaded the selector is hidden and does not change it, so changes are
        // ignored. Otherwise the preset dates are rewritten and the prepared outputs are dropped.
        period.SelectionChanged += (_, _) =>
        {
            if (job is not null) return;
            SetDates();
            if (selection is not null) ClearWork();
        };
        SetDates();
        // Only the custom range (index 3) uses these pickers. SetDates also writes them for
        // presets, and the index check keeps those writes from clearing work.
        from.SelectedDateChanged += (_, _) =>
        {
            if (job is null && selection is not null && period.SelectedIndex == 3 && !busy) ClearWork();
        };
        through.SelectedDateChanged += (_, _) =>
        {
            if (job is null && selection is not null && period.SelectedIndex == 3 && !busy) ClearWork();
        };

        var scheduleSection = new StackPanel { Margin = new Thickness(0, 12, 0, 8) };
        inputs.Children.Add(scheduleSection);
        Named(scheduleEnabled, "GeneralSatScheduleEnabled");
        scheduleSection.Children.Add(scheduleEnabled);
        scheduleSection.Children.Add(scheduleOffNote);
        var scheduleBody = new StackPanel { Margin = new Thickness(8, 5, 8, 8) };
        scheduleDetails.Content = scheduleBody;
        Named(scheduleDetails, "GeneralSatScheduleDetails");
        scheduleSection.Children.Add(scheduleDetails);
        var scheduleSettings = new WrapPanel();
        scheduleBody.Children.Add(scheduleSettings);
        scheduleSettings.Children.Add(ScheduleField("Frecuencia", scheduleFrequency));
        scheduleSettings.Children.Add(ScheduleField("Hora de esta PC (HH:mm)", scheduleTime));
        scheduleSettings.Children.Add(ScheduleField("Periodo en cada ejecución", schedulePeriod));
        var weeklyField = ScheduleField("Día de la semana", scheduleWeekday);
        var monthlyField = ScheduleField("Día del mes (1 a 28)", scheduleMonthDay);
        scheduleBody.Children.Add(weeklyField);
        scheduleBody.Children.Add(monthlyField);
        var types = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        scheduleBody.Children.Add(types);
        types.Children.Add(scheduleIssued);
        types.Children.Add(scheduleReceived);
        Named(scheduleAuthorization, "GeneralSatScheduleAuthorization");
        scheduleAuthorization.Foreground = Brushes.Firebrick;
        var authorizationButtons = new WrapPanel();
        authorizationButtons.Children.Add(scheduleAuthorization);
        Named(scheduleRevoke, "GeneralSatScheduleRevoke");
        authorizationButtons.Children.Add(scheduleRevoke);
        scheduleBody.Children.Add(authorizationButtons);
        scheduleBody.Children.Add(new TextBlock { Text = "El calendario y la autorización son independientes. La e.firma permanece sólo en memoria durante esta sesión.", FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        Named(scheduleSave, "GeneralSatScheduleSave");
        scheduleBody.Children.Add(scheduleSave);
        scheduleBody.Children.Add(scheduleSummary);
        scheduleBody.Children.Add(scheduleNotice);
        scheduleBody.Children.Add(new TextBlock { Text = "Requiere PC encendida, sin suspensión, internet, aplicación abierta y autorización vigente. No funciona con la aplicación cerrada.", FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) });
        // Index 1 shows the weekday field and index 2 the month-day field; daily shows neither,
        // which matches the initial collapsed state set next.
        scheduleFrequency.SelectionChanged += (_, _) => { weeklyField.Visibility = scheduleFrequency.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed; monthlyField.Visibility = scheduleFrequency.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed; };
        weeklyField.Visibility = monthlyField.Visibility = Visibility.Collapsed;
        // Checking the box also opens the details expander. Both handlers skip ScheduleToggle
        // while LoadScheduleControls is writing the checkbox.
        scheduleEnabled.Checked += (_, _) => { scheduleDetails.IsExpanded = true; if (!loadingSchedule) ScheduleToggle(); };
        scheduleEnabled.Unchecked += (_, _) => { if (!loadingSchedule) ScheduleToggle(); };
        scheduleSave.Click += (_, _) => SaveSchedule();
        scheduleAuthorization.Click += async (_, _) => await AuthorizeScheduleAsync();
        scheduleRevoke.Click += (_, _) => { RevokeSchedule(); UpdateScheduleView(); };
        // Each tick awaits ScheduleTickAsync, whose guards make a tick return early while a
        // scheduled run is already in progress.
        scheduleTimer.Tick += async (_, _) => await ScheduleTickAsync();
        scheduleTimer.Start();
        Named(connect, "GeneralSatConnect");
        inputs.Children.Add(connect);
        Closed += (_, _) => { store?.Active?.Dispose(); };

        var opciones = new StackPanel();
        var optionsExpander = new Expander
        {
            Header = "Opciones y comprobaciones locales",
            Content = opciones,
            Margin = new Thickness(0, 8, 0, 8)
        };
        Named(optionsExpander, "GeneralSatOptions");
        inputs.Children.Add(optionsExpander);
        opciones.Children.Add(Text("Calendario de esta PC: " + TimeZoneInfo.Local.DisplayName + ". El periodo actual se corta al momento de preparar."));
        opciones.Children.Add(Text("Guardar preparación conserva RFC y periodo sin consultar al SAT. Llave y contraseña no se guardan."));
        var options = new WrapPanel();
        Named(prepare, "GeneralSatPrepare");
        options.Children.Add(prepare);
        Named(check, "GeneralSatLocalCheck");
        options.Children.Add(check);
        opciones.Children.Add(options);
        prepare.Click += async (_, _) =>
        {
            // Needs a selected certificate, an idle window and licensing for that RFC before
            // anything is written.
            if (selection is null || busy) return;
            if (!LicensingAccess.EnsureWork(this, selection.Rfc)) return;
            await Run(async token =>
            {
                // The plan is built from the selector at this moment. The two true arguments after
                // the period take the slots that the scheduled run fills with its Emitidos and
                // Recibidos choices. Opening the store and saving or reopening the plan run off
                // the UI thread, after a cancellation check.
                var plan = new SatGeneralDownloadPlan(selection.Rfc, ResolvePeriod(DateTimeOffset.UtcNow), true, true, false, true);
                var activated = await Task.Run(() => { token.ThrowIfCancellationRequested(); var opened = GeneralSatJobStore.BeginExecution(this.runtime.JobFolder); return (Store: opened, Job: opened.SaveOrOpen(plan)); }, token);
                // The new store and job replace the fields before the refresh, so the job view
                // shows what was just saved.
                store = activated.Store; job = activated.Job; await RefreshAsync(token); status.Text = "Preparación guardada para esta cuenta de Windows. No se envió ninguna solicitud. Llave y contraseña no se guardan en el trabajo.";
            });
        };
        // The local key and password check is offered only for a .cer file selection, not for a
        // FIEL taken from the catalog.
        check.Click += (_, _) => { if (selection is not null && savedVaultRfc is null && !busy) new EfirmaLocalCheckWindow(selection.Rfc, certificate.Text) { Owner = this }.ShowDialog(); };
        inputs.Children.Add(new Separator { Margin = new Thickness(0, 14, 0, 14) });
        var savedJobs = Button("Mis trabajos guardados (RFC y periodo)", async () =>
        {
            // A null path means the picker was dismissed.
            var path = this.runtime.PickSavedJob(this); if (path is null) return;
            await OpenSavedAsync(path);
        });
        Named(savedJobs, "GeneralSatSavedJobs");
        inputs.Children.Add(savedJobs);
        inputs.Children.Add(jobView);
        Named(jobView, "GeneralSatJobView");
        Named(work, "GeneralSatWork");
        jobView.Children.Add(work);
        Named(newJob, "GeneralSatNewJob");
        newJob.Padding = new Thickness(8);
        jobView.Children.Add(newJob);
        newJob.Click += (_, _) =>
        {
            // Only drops the job from the window. The status wording depends on whether a
            // certificate is still selected.
            if (busy) return;
            ClearWork();
            status.Text = selection is null
                ? "El trabajo anterior se conservó. Elige el certificado y el periodo del trabajo nuevo."
                : "El trabajo anterior se conservó. Elige el nuevo periodo y pulsa Iniciar descarga del SAT.";
        };
        jobView.Children.Add(recentResult);
        var style = new Style(typeof(TextBlock)); style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)); style.Setters.Add(new Setter(Control.MarginProperty, new Thickness(4)));
        rows.HeadersVisibility = DataGridHeadersVisibility.Column; rows.MinColumnWidth = 55;
        // Each tuple holds the header, the bound row property and the star width, so Estado local
        // gets 2.0 / 0.8 = 2.5 times the width of Sentido.
        foreach (var c in new[] { ("Sentido", "Direction", 0.8), ("Periodo", "Period", 1.5), ("Estado local", "State", 2.0) }) rows.Columns.Add(new DataGridTextColumn { Header = c.Item1, Binding = new System.Windows.Data.Binding(c.Item2), Width = new DataGridLength(c.Item3, DataGridLengthUnitType.Star), ElementStyle = style });
        Named(rows, "GeneralSatRows");
        jobView.Children.Add(rows);
        var guidance = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Named(guidance, "GeneralSatNextAction");
        jobView.Children.Add(guidance);
        guidance.Text = "Selecciona una consulta para ver cómo continuar.";
        // Shows the package count, the next local check (or No registrada when blank) and the next
        // action for the selected query; RefreshAsync selects the first row, so this text fills
        // after each refresh.
        rows.SelectionChanged += (_, _) => guidance.Text = rows.SelectedItem is GeneralSatWorkspaceRow row
            ? $"Paquetes: {row.Packages}\nPróxima consulta local: {(string.IsNullOrWhiteSpace(row.NextCheck) ? "No registrada" : row.NextCheck)}\n{row.NextAction}"
            : "Selecciona una consulta para ver cómo continuar.";
        Named(refresh, "GeneralSatRefresh");
        refresh.Click += async (_, _) => await Run(RefreshAsync);
        jobView.Children.Add(refresh);
        connect.Click += async (_, _) =>
        {
            // The requester RFC of a loaded job takes precedence over the current selection, so a
            // job opened without a certificate can still be continued.
            if (busy || scheduleBusy) return;
            var rfc = job?.Queries[0].RequesterRfc ?? selection?.Rfc;
            if (rfc is null || !LicensingAccess.EnsureWork(this, rfc)) return;
            if (job is not null)
            {
                // An existing job is copied from its primary store into a new execution store
                // before connecting; if that fails, nothing changes and no connection starts. The
                // previous store's resource is released only after the swap. The old results are
                // cleared because they belong to the earlier execution.
                var previous = store;
                GeneralSatJobStore execution;
                try
                {
                    var primary = store!.OpenPrimary(job.Id, false);
                    execution = GeneralSatJobStore.BeginExecution(this.runtime.JobFolder);
                    job = execution.CopyPrimary(primary);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                { status.Text = "No se pudo abrir el trabajo guardado. Conserva los archivos para revisión; no se inició conexión al SAT."; return; }
                store = execution;
                previous?.Active?.Dispose();
                LastOutcome = null; LastOutputFolder = null; LastExcelPath = null; recentResult.Text = ""; PreloadOutputs.Clear();
            }
            // With no job yet, one is prepared exactly as Guardar preparación does. If that fails,
            // job stays null and the check below stops.
            if (job is null && selection is not null)
                await Run(async token =>
                {
                    var plan = new SatGeneralDownloadPlan(selection.Rfc, ResolvePeriod(DateTimeOffset.UtcNow), true, true, false, true);
                    var activated = await Task.Run(() => { token.ThrowIfCancellationRequested(); var opened = GeneralSatJobStore.BeginExecution(this.runtime.JobFolder); return (Store: opened, Job: opened.SaveOrOpen(plan)); }, token);
                    store = activated.Store; job = activated.Job; await RefreshAsync(token);
                });
            // closeAfter covers a close requested while the preparation was running.
            if (store is null || job is null || closeAfter) return;
            manualConnectedOpen = true;
            SatConnectedOutcome connected;
            // The certificate box text is passed only when a selection exists; the flag is reset
            // in finally even if Connect throws.
            try { connected = this.runtime.Connect(this, store, job, selection is null ? null : certificate.Text, savedVaultRfc); }
            finally { manualConnectedOpen = false; }
            // Connect may return a different store and job, which then replace the fields; the
            // view is refreshed either way.
            if (connected.CurrentStore is not null && connected.CurrentJob is not null) { store = connected.CurrentStore; job = connected.CurrentJob; }
            await Run(RefreshAsync);
            // Only a non-null outcome updates the recent result, and the visible line shows just
            // its first line.
            if (connected.Outcome is not null)
            {
                if (connected.Publication is not null) PreloadOutputs.Add(connected.Publication);
                LastOutcome = connected.Outcome;
                recentResult.Text = "Última operación: " + FirstLine(LastOutcome);
                if (connected.OutputFolder is not null) LastOutputFolder = connected.OutputFolder;
                if (connected.ExcelPath is not null) LastExcelPath = connected.ExcelPath;
                UpdateButtons();
            }
        };
        Named(format, "GeneralSatFormat");
        format.Visibility = Visibility.Collapsed;
        opciones.Children.Add(format);
        Named(export, "GeneralSatExport");
        jobView.Children.Add(Text("Descargar del SAT requiere autorización. Guardar XML y generar Excel usa solo paquetes locales; el PDF es opcional. Los originales se conservan.", 14));
        jobView.Children.Add(export); export.Click += async (_, _) =>
        {
            // Export works only on the loaded job; the chooser receives the job's requester RFC
            // and requested date range.
            if (store is null || job is null || busy) return;
            var chooser = new OutputSelectionWindow(job.Queries[0].RequesterRfc, job.RequestedFrom.ToDateTime(TimeOnly.MinValue), job.RequestedThrough.ToDateTime(TimeOnly.MinValue)) { Owner = this };
            if (!chooser.ShowDialog().GetValueOrDefault() || chooser.Selection is null) return;
            var scope = chooser.Selection;
            // Licensing is checked against the RFC picked in the chooser, and PDF output needs its
            // own permission.
            if (!LicensingAccess.EnsureWork(this, scope.Rfc)) return;
            if (scope.Pdf && !LicensingAccess.EnsurePdfOrPrint(this)) return;
            // Store and job are captured at click time, so the background export keeps using them
            // even if the fields change before it ends.
            var capturedStore = store; var capturedJob = job;
            await Run(async token =>
            {
                var published = await Task.Run(() =>
                {
                    return new GeneralSatExcelCoordinator(capturedStore, capturedJob.Id).ExportOrganized(scope.BaseFolder, token, scope.Pdf);
                }, token);
                // The published result becomes the recent outcome. LastExcelPath takes the first
                // delivery that has an Excel file, or null if none has one.
                PreloadOutputs.Add(published);
                status.Text = published.Summary; LastOutcome = published.Summary; recentResult.Text = "Última operación local: " + FirstLine(published.Summary);
                LastOutputFolder = published.Root; LastExcelPath = published.Deliveries.FirstOrDefault(p => p.ExcelPath is not null)?.ExcelPath; UpdateButtons();
            });
        };
        Named(openResults, "GeneralSatOpenResults");
        openResults.Padding = new Thickness(8);
        jobView.Children.Add(openResults);
        openResults.Click += (_, _) => {
            if (LastOutputFolder is null) return;
            // UseShellExecute lets the shell open the folder path; a failure only changes the
            // status, because the output is already saved.
            try { Process.Start(new ProcessStartInfo(LastOutputFolder) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
            { status.Text = "La salida sigue guardada, pero no se pudo abrir su carpeta."; }
        };
        // Cancels manual Run work only; scheduled runs have their own cancellation source.
        cancel.Click += (_, _) => cancellation?.Cancel(); Named(cancel, "GeneralSatCancel");
        footer.Children.Add(cancel);
        Named(status, "GeneralSatStatus");
        // The polite live setting lets screen readers announce status changes without interrupting
        // what they are reading.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        footer.Children.Add(new ScrollViewer { Content = status, MaxHeight = 72, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // A close during manual work is cancelled and kept as a request: the token is cancelled,
        // and Run's finally calls Close again once busy is false.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true; closeAfter = true; cancellation?.Cancel();
            status.Text = "Terminando la operación local…";
        };
        // Same deferral for a scheduled run, which also requests revocation of the credential;
        // ScheduleTickAsync then revokes and closes when it finishes.
        Closing += (_, e) =>
        {
            if (!scheduleBusy) return;
            e.Cancel = true; closeAfter = true; revokeAfterRun = true; scheduleCancellation?.Cancel(); status.Text = "Deteniendo la descarga programada y liberando la autorización.";
        };
        SystemEvents.SessionSwitch += ScheduleSessionSwitch;
        // Stops the timer and unhooks the static SystemEvents handler, which would otherwise keep
        // this window reachable, before dropping the credential, the certificate and the work.
        Closed += (_, _) =>
        {
            scheduleTimer.Stop();
            SystemEvents.SessionSwitch -= ScheduleSessionSwitch;
            RevokeSchedule();
            ClearCertificate();
            ClearWork();
        };
        UpdateButtons();

        // Lock or logoff withdraws the in-memory credential. The work is posted through the
        // Dispatcher so it runs on the window's thread, and during a run RevokeSchedule cancels it
        // and defers the disposal.
        void ScheduleSessionSwitch(object? sender, SessionSwitchEventArgs e)
        {
            if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff)
                Dispatcher.BeginInvoke(() =>
                {
                    RevokeSchedule();
                    scheduleNotice.Text = "Sesión bloqueada: autorización retirada. El plan permanece guardado.";
                });
        }
    }

    /// <summary>
    /// Wrapping text block with the standard vertical spacing; the size defaults to 14.
    /// </summary>
    private static TextBlock Text(string text, double size = 14)
        => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 7) };

    /// <summary>
    /// Returns the text before the first newline: for lines A, B and C it returns A, and text
    /// without a newline comes back whole.
    /// </summary>
    private static string FirstLine(string value)
        => value.Split('\n', 2)[0];

    /// <summary>
    /// Runs inside Run, so a failure to open is reported in the status line. The certificate is
    /// kept only when its catalog RFC matches the opened job's requester.
    /// </summary>
    private Task OpenSavedAsync(string path)
        => Run(async token =>
        {
            var opened = await Task.Run(() => runtime.Open(path), token);
            if (savedVaultRfc != opened.Job.Queries[0].RequesterRfc) ClearCertificate();
            LastExcelPath = LastOutputFolder = LastOutcome = null; recentResult.Text = "";
            // Se libera el estado anterior antes de abrir el elegido.
            if (store?.Root != opened.Store.Root) store?.Active?.Dispose(); store = opened.Store; job = opened.Job;
            await RefreshAsync(token);
            status.Text = "Trabajo abierto. Esta vista muestra registros locales; no consulta al SAT.";
        });

    /// <summary>
    /// Buttons made here ignore clicks while either manual or scheduled work runs, in addition to
    /// the disabled state that UpdateButtons sets.
    /// </summary>
    private System.Windows.Controls.Button Button(string text, Func<Task> action)
    {
        var button = new System.Windows.Controls.Button { Content = text, Padding = new Thickness(8), Margin = new Thickness(0, 5, 8, 5) };
        button.Click += async (_, _) => { if (!busy && !scheduleBusy) await action(); };
        return button;
    }

    /// <summary>
    /// Names the control, registers it in the window NameScope and uses the same text as its
    /// automation id, so lookups by name and by UI automation find the same element. It also
    /// overwrites the margin and, for buttons, the padding.
    /// </summary>
    private void Named(FrameworkElement control, string name)
    {
        control.Name = name; RegisterName(name, control); AutomationProperties.SetAutomationId(control, name);
        control.Margin = new Thickness(0, 5, 8, 5);
        if (control is System.Windows.Controls.Button button) button.Padding = new Thickness(8);
    }

    /// <summary>
    /// A fixed 170-wide column with a small label above the control, so fields line up inside the
    /// wrap panels.
    /// </summary>
    private static StackPanel ScheduleField(string label, System.Windows.Controls.Control control)
    {
        var panel = new StackPanel { Width = 170, Margin = new Thickness(0, 4, 12, 4) };
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(control);
        return panel;
    }

    /// <summary>
    /// Builds a new store object on each call, over the Programaciones folder under the default
    /// workspace folder.
    /// </summary>
    private ScheduledSatPlanStore ScheduleStore() => new(Path.Combine(GeneralSatWorkspace.DefaultFolder, "Programaciones"));

    /// <summary>
    /// A null RFC resets the controls to their defaults: daily, 09:00, Monday, day 1, previous
    /// month and both directions. Read failures, cryptographic ones included, leave scheduling off
    /// with a notice instead of throwing.
    /// </summary>
    private void LoadScheduleControls(string? rfc)
    {
        loadingSchedule = true;
        try
        {
            savedSchedule = rfc is null ? null : ScheduleStore().Read(rfc);
            var plan = savedSchedule;
            scheduleEnabled.IsChecked = plan?.Enabled == true;
            scheduleDetails.IsExpanded = plan?.Enabled == true;
            scheduleFrequency.SelectedIndex = plan?.Frequency switch { ScheduledFrequency.Weekly => 1, ScheduledFrequency.Monthly => 2, _ => 0 };
            scheduleTime.Text = plan?.LocalTime.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "09:00";
            // (value + 6) % 7 shifts DayOfWeek to the Monday-first list, so Monday (1) gives index
            // 0 and Sunday (0) gives index 6.
            scheduleWeekday.SelectedIndex = plan is null ? 0 : ((int)plan.Weekday + 6) % 7; scheduleMonthDay.SelectedItem = plan?.MonthDay ?? 1;
            schedulePeriod.SelectedIndex = plan?.Period == ScheduledPeriod.CurrentMonth ? 1 : 0;
            scheduleIssued.IsChecked = plan?.Emitidos ?? true; scheduleReceived.IsChecked = plan?.Recibidos ?? true;
            scheduleNotice.Text = rfc is null ? "Elige un certificado para programar este RFC." : "";
            UpdateScheduleView(); UpdateButtons();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // IsChecked is written while loadingSchedule is still true, so this reset does not
            // trigger ScheduleToggle.
            savedSchedule = null; scheduleEnabled.IsChecked = false; scheduleNotice.Text = "No se pudo leer la programación cifrada de este RFC; conserva el archivo para revisión.";
            UpdateButtons();
        }
        finally { loadingSchedule = false; }
    }

    private void SaveSchedule()
    {
        // Saving needs a .cer selection and an idle window; a FIEL from the catalog cannot be
        // scheduled.
        if (selection is null || savedVaultRfc is not null || busy || scheduleBusy) return;
        // Only exact HH:mm text is accepted; a value such as 24:00 is refused and focus returns to
        // the box.
        if (!TimeOnly.TryParseExact(scheduleTime.Text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
        { scheduleNotice.Text = "Escribe la hora como HH:mm (00:00 a 23:59)."; scheduleTime.Focus(); return; }
        // At least one direction must be chosen.
        if (scheduleIssued.IsChecked != true && scheduleReceived.IsChecked != true) { scheduleNotice.Text = "Selecciona Emitidos o Recibidos."; scheduleIssued.Focus(); return; }
        try
        {
            // Every save generates a new random plan id. The weekday uses (index + 1) % 7, so
            // Lunes (0) saves as Monday (1) and Domingo (6) as Sunday (0). The trailing arguments
            // pass the current UTC time, nulls and an idle outcome.
            var plan = new ScheduledSatPlan(1, selection.Rfc, Guid.NewGuid().ToString("N"), (ScheduledFrequency)scheduleFrequency.SelectedIndex,
                localTime, (DayOfWeek)(((scheduleWeekday.SelectedIndex + 1) % 7)), (int)(scheduleMonthDay.SelectedItem ?? 1),
                schedulePeriod.SelectedIndex == 1 ? ScheduledPeriod.CurrentMonth : ScheduledPeriod.PreviousMonth,
                scheduleIssued.IsChecked == true, scheduleReceived.IsChecked == true, scheduleEnabled.IsChecked == true, DateTimeOffset.UtcNow, null, ScheduledOutcome.Idle, null);
            // The plan returned by the store replaces savedSchedule, and a fresh runner over a new
            // store instance replaces any earlier runner.
            savedSchedule = ScheduleStore().SaveEdited(plan);
            scheduleRunner = new ScheduledSatRunner(ScheduleStore(), TimeZoneInfo.Local, RunScheduledAsync);
            scheduleNotice.Text = plan.Enabled ? "Programación guardada sin contraseña, llave ni token. Autoriza esta sesión para que pueda ejecutarse." : "Programación guardada desactivada.";
            UpdateScheduleView();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException)
        { scheduleNotice.Text = "No se pudo guardar la programación de este RFC. Revisa permisos y datos."; }
    }

    /// <summary>
    /// Authorization is enabled only for an enabled saved plan from a .cer selection that has no
    /// credential yet. Revoke stays usable during a run so the run can be stopped.
    /// </summary>
    private void UpdateScheduleView()
    {
        var plan = savedSchedule;
        scheduleOffNote.Visibility = scheduleEnabled.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        scheduleAuthorization.Content = scheduledCredential is null ? "Falta autorizar esta sesión" : "Autorizada: sesión abierta";
        scheduleAuthorization.Foreground = scheduledCredential is null ? Brushes.Firebrick : Brushes.Black;
        scheduleAuthorization.IsEnabled = !busy && !scheduleBusy && savedVaultRfc is null && selection is not null && plan?.Enabled == true && scheduledCredential is null;
        scheduleRevoke.IsEnabled = scheduledCredential is not null || scheduleBusy;
        scheduleSave.IsEnabled = !busy && !scheduleBusy && savedVaultRfc is null && selection is not null;
        scheduleEnabled.IsEnabled = !busy && savedVaultRfc is null && selection is not null;
        if (plan is null) { scheduleSummary.Text = "Aún no has guardado una programación."; return; }
        var when = plan.Frequency switch { ScheduledFrequency.Daily => "Diaria", ScheduledFrequency.Weekly => "Cada " + plan.Weekday, _ => "Día " + plan.MonthDay + " de cada mes" };
        // The first match wins: paused, running now, interrupted attempt, waiting for SAT, review,
        // missing authorization, finished, else active. So a plan whose last outcome is Review
        // shows review even when no credential is held.
        var state = !plan.Enabled ? "Pausada" : scheduleBusy ? "Ejecutando" : plan.LastOutcome == ScheduledOutcome.Running ? "Pendiente de revisión: intento interrumpido" : plan.LastOutcome == ScheduledOutcome.WaitingSat ? "Espera SAT" : plan.LastOutcome == ScheduledOutcome.Review ? "Pendiente de revisión" : scheduledCredential is null ? "Falta autorización de esta sesión" : plan.LastOutcome == ScheduledOutcome.Finished ? "Último horario atendido; esperando el siguiente" : "Activa";
        // Joins state, frequency, time, period and directions, for example "Activa. Diaria · 09:00
        // · Mes anterior · Emitidos y recibidos. Sin ejecuciones."; a weekly plan shows the
        // DayOfWeek enum name after Cada.
        scheduleSummary.Text = $"{state}. {when} · {plan.LocalTime:HH:mm} · " + (plan.Period == ScheduledPeriod.PreviousMonth ? "Mes anterior" : "Mes actual") + " · " + (plan.Emitidos && plan.Recibidos ? "Emitidos y recibidos" : plan.Emitidos ? "Emitidos" : "Recibidos") + ". " + (!plan.LastClaimedLocalDate.HasValue ? "Sin ejecuciones." : $"Último horario atendido: {plan.LastClaimedLocalDate:dd/MM/yyyy}.");
    }

    /// <summary>
    /// During a run the credential is not disposed in place: the run is cancelled and revocation
    /// waits for ScheduleTickAsync's finally. Otherwise the credential is disposed at once.
    /// </summary>
    private void RevokeSchedule()
    {
        if (scheduleBusy) { revokeAfterRun = true; scheduleCancellation?.Cancel(); return; }
        scheduledCredential?.Dispose(); scheduledCredential = null; UpdateScheduleView();
    }

    /// <summary>
    /// Needs a .cer selection, an enabled saved plan and an idle window. The dialog's credential
    /// replaces any earlier one, which is disposed first. An immediate tick follows, so a slot that
    /// is already due does not wait for the timer.
    /// </summary>
    private async Task AuthorizeScheduleAsync()
    {
        if (selection is null || savedVaultRfc is not null || savedSchedule?.Enabled != true || scheduleBusy || busy) return;
        var authorization = new ScheduledAuthorizationWindow(certificate.Text, selection.Rfc) { Owner = this }; if (!authorization.ShowDialog().GetValueOrDefault() || authorization.Credential is null) return;
        RevokeSchedule(); scheduledCredential = authorization.Credential; scheduleNotice.Text = "Autorización disponible sólo mientras esta aplicación siga abierta y desbloqueada.";
        UpdateScheduleView(); await ScheduleTickAsync();
    }

    private async Task ScheduleTickAsync()
    {
        // Returns early unless a certificate is selected and the saved plan is enabled, and also
        // while manual work, another scheduled run or a manual Connect call is active.
        if (selection is null || savedSchedule?.Enabled != true || busy || scheduleBusy || manualConnectedOpen) return;
        // Uses the licensing check that does not prompt; a refusal only sets the notice.
        if (!LicensingAccess.CanContinueWithoutPrompt(selection.Rfc)) { scheduleNotice.Text = "Demo vencida o RFC no autorizado; no se inició la descarga programada."; return; }
        scheduleRunner ??= new ScheduledSatRunner(ScheduleStore(), TimeZoneInfo.Local, RunScheduledAsync);
        if (scheduledCredential is null) { UpdateScheduleView(); return; }
        // A null LatestDue result means nothing is due. Each slot is compared by local date with
        // the last claimed date: with the last claim on day N, a slot for day N is skipped and a
        // slot for day N+1 runs.
        var due = ScheduledSatCalendar.LatestDue(savedSchedule, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        if (due is null || (savedSchedule.LastClaimedLocalDate is { } claimed && claimed >= due.LocalDate)) return;
        // scheduleBusy and the two-hour timeout are set before the first await, so the 30-second
        // timer cannot start a second run in the meantime.
        scheduleBusy = true; scheduleCancellation = new CancellationTokenSource(); scheduleCancellation.CancelAfter(TimeSpan.FromHours(2)); UpdateButtons(); UpdateScheduleView();
        scheduleNotice.Text = "Horario alcanzado; comprobando el trabajo. Una aceptación SAT no equivale a descarga completa.";
        // Cancellation by close, lock, revoke or the two-hour limit is reported as a stopped slot
        // left for review. File and cryptographic errors get their own notice.
        try
        {
            var outcome = await scheduleRunner.TickAsync(selection.Rfc, true, scheduleCancellation.Token);
            // The plan is re-read after the runner's tick so savedSchedule matches the stored
            // copy; if it records a job, that job is opened from the default folder and shown.
            savedSchedule = ScheduleStore().Read(selection.Rfc);
            var savedJobId = savedSchedule?.LastJobId;
            if (savedJobId is not null)
            {
                store = new GeneralSatJobStore(GeneralSatWorkspace.DefaultFolder);
                job = store.Open(savedJobId);
                await RefreshAsync(CancellationToken.None);
            }
            // Finished, WaitingSat and Review each get their own text; any other outcome says the
            // slot is still pending.
            scheduleNotice.Text = outcome == ScheduledOutcome.Finished ? "Horario atendido localmente. Revisa los paquetes y usa la entrega existente para generar XML y Excel."
                : outcome == ScheduledOutcome.WaitingSat ? "Espera SAT. Revisa el trabajo guardado; no se declararon archivos completos."
                : outcome == ScheduledOutcome.Review ? "Pendiente de revisión. No se repetirá automáticamente este horario."
                : "Horario pendiente; revisa la autorización y el trabajo guardado.";
        }
        catch (OperationCanceledException) { scheduleNotice.Text = "Programación detenida. El horario queda pendiente de revisión; el avance guardado se conserva."; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { scheduleNotice.Text = "No se pudo actualizar la programación local. Conserva los archivos para revisión."; }
        finally
        {
            // Clears scheduleBusy first, so the deferred revocation and the deferred close both
            // run with the run already marked as over.
            scheduleCancellation.Dispose(); scheduleCancellation = null; scheduleBusy = false;
            if (revokeAfterRun) { revokeAfterRun = false; RevokeSchedule(); }
            UpdateButtons(); UpdateScheduleView(); if (closeAfter) Close();
        }
    }

    /// <summary>
    /// Download callback handed to ScheduledSatRunner. The credential is read before Task.Run and
    /// the work runs off the UI thread; progress reports are posted back through the Dispatcher to
    /// the notice.
    /// </summary>
    private async Task<ScheduledSatRunResult> RunScheduledAsync(ScheduledSatPlan plan, ScheduledSatSlot slot, CancellationToken token)
    {
        var credential = scheduledCredential ?? throw new InvalidOperationException("Falta autorización de esta sesión.");
        var result = await Task.Run(async () =>
        {
            var now = DateTimeOffset.UtcNow;
            // The month is resolved in local time when the run starts, so a previous-month plan
            // always downloads the month before the one the run falls in.
            var downloadPeriod = plan.Period == ScheduledPeriod.CurrentMonth ? SatPeriodResolver.CurrentMonth(now, TimeZoneInfo.Local) : SatPeriodResolver.PreviousMonth(now, TimeZoneInfo.Local);
            var scheduledStore = new GeneralSatJobStore(GeneralSatWorkspace.DefaultFolder);
            // The job is saved or opened in the default workspace folder with the plan's direction
            // choices; its id goes to the download and back in the result.
            var saved = scheduledStore.SaveOrOpen(new SatGeneralDownloadPlan(plan.Rfc, downloadPeriod, plan.Emitidos, plan.Recibidos, false, true));
            Action<GeneralSatWorkflowResult> report = value => Dispatcher.BeginInvoke(() =>
                scheduleNotice.Text = value.State == GeneralSatWorkflowState.Waiting ? "Esperando respuesta SAT; la aplicación debe permanecer abierta."
                : value.State == GeneralSatWorkflowState.RequiresReview ? "Respuesta pendiente de revisión; sin reenvío automático."
                : "Descarga programada en curso; comprueba los resultados guardados al terminar.");
            var execution = await SatSingleBatchDownload.RunAsync(scheduledStore, saved.Id, credential, report, token);
            return (JobId: saved.Id, Last: execution.FollowUp.Last);
        }, token);
        // Only LocallyFinished counts as finished and only Waiting as waiting for SAT; every other
        // state, RequiresAccess included, becomes Review.
        var outcome = result.Last.State switch
        {
            GeneralSatWorkflowState.LocallyFinished => ScheduledOutcome.Finished,
            GeneralSatWorkflowState.Waiting => ScheduledOutcome.WaitingSat,
            _ => ScheduledOutcome.Review
        };
        // RequiresAccess also tells ScheduleTickAsync to drop the credential when the run ends.
        if (result.Last.State == GeneralSatWorkflowState.RequiresAccess) revokeAfterRun = true;
        return new ScheduledSatRunResult(outcome, result.JobId);
    }

    /// <summary>
    /// A custom range with a missing date throws ArgumentException with a message for the user,
    /// which Run shows in the status line.
    /// </summary>
    private SatDownloadPeriod ResolvePeriod(DateTimeOffset now) => period.SelectedIndex switch
    {
        0 => SatPeriodResolver.CurrentMonth(now, TimeZoneInfo.Local),
        1 => SatPeriodResolver.PreviousMonth(now, TimeZoneInfo.Local),
        2 => SatPeriodResolver.CurrentYear(now, TimeZoneInfo.Local),
        _ => SatPeriodResolver.Range(from.SelectedDate is { } fromDate ? DateOnly.FromDateTime(fromDate) : throw new ArgumentException("Elige la fecha inicial."), through.SelectedDate is { } throughDate ? DateOnly.FromDateTime(throughDate) : throw new ArgumentException("Elige la fecha final."),
            now, TimeZoneInfo.Local)
    };

    /// <summary>
    /// Enables and shows the pickers only for the custom range. For presets it fills them with the
    /// preset's dates, so switching to custom starts from the last preset's range.
    /// </summary>
    private void SetDates()
    {
        from.IsEnabled = through.IsEnabled = period.SelectedIndex == 3;
        customDates.Visibility = period.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        if (period.SelectedIndex == 3) return;
        var preset = ResolvePeriod(DateTimeOffset.UtcNow);
        from.SelectedDate = preset.RequestedFrom.ToDateTime(TimeOnly.MinValue);
        through.SelectedDate = preset.RequestedThrough.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Uses a FIEL from the saved catalog instead of a .cer file, and the returned selection must
    /// carry the same RFC. A loaded job for that RFC is kept with its queries and packages; any
    /// other job is cleared. Scheduling is reset because it does not use the saved FIEL.
    /// </summary>
    private void OpenSavedRfcs()
    {
        if (busy || scheduleBusy) return;
        var rfc = runtime.PickSavedRfc(this, savedVaultRfc);
        if (rfc is null) return;
        try
        {
            var read = runtime.Selection(rfc, DateTimeOffset.UtcNow);
            // A mismatch is turned into an exception so it reaches the same status message as any
            // other failure, and no connection is started.
            if (read.Rfc != rfc) throw new InvalidDataException("El catálogo no coincide con el RFC elegido.");
            var sameJob = store is not null && job is not null && job.Queries[0].RequesterRfc == rfc;
            RevokeSchedule(); savedSchedule = null; if (!sameJob) ClearWork();
            savedVaultRfc = rfc; selection = read;
            certificate.Text = "FIEL protegida: " + rfc;
            identity.Text = $"RFC para descarga: {rfc}\nFIEL guardada en esta cuenta Windows. Vigencia local hasta {read.ValidThroughUtc.LocalDateTime:dd/MM/yyyy}. La descarga requiere autorización manual y aplicación abierta.";
            LoadScheduleControls(null);
            UpdateButtons(); status.Text = sameJob
                ? "FIEL guardada vinculada al trabajo activo. Se conservan periodo, filtros (" + SatJobScopeText.XmlFilters(job!) + "), solicitudes y paquetes. Autoriza para continuar."
                : "RFC elegido del catálogo. Elige periodo y autoriza expresamente antes de conectar. La programación no usa la FIEL guardada.";
        }
        catch (Exception)
        { status.Text = "No se pudo abrir la FIEL protegida. Revísala en Mis RFC guardados; no se inició conexión."; }
    }

    /// <summary>
    /// Forgets the certificate and any catalog FIEL, revokes the scheduled credential and resets
    /// the schedule controls to their no-RFC defaults.
    /// </summary>
    private void ClearCertificate()
    {
        RevokeSchedule(); savedSchedule = null;
        selection = null; savedVaultRfc = null; certificate.Clear(); identity.Text = "Selecciona el certificado para leer el RFC.";
        LoadScheduleControls(null);
    }

    /// <summary>
    /// Drops the active job from the window, disposes the store's Active member and resets the
    /// cached results, outputs and export state before refreshing the buttons.
    /// </summary>
    private void ClearWork()
    {
        PreloadOutputs.Clear();
        store?.Active?.Dispose(); store = null; job = null; canExport = false; jobHasStarted = false; rows.ItemsSource = null; work.Text = "No hay trabajo activo."; recentResult.Text = ""; LastOutputFolder = LastExcelPath = LastOutcome = null;
        UpdateButtons();
    }

    /// <summary>
    /// Reads the job rows and export availability off the UI thread from locals captured at the
    /// start, then applies them. jobHasStarted is true once fewer queries are unsent than exist:
    /// with 2 queries and 2 unsent it is false and connect reads Iniciar, while with 1 unsent it
    /// reads Continuar.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        if (store is null || job is null) return;
        var captured = job;
        var capturedStore = store;
        var state = await Task.Run(() => (Rows: GeneralSatWorkspace.Read(capturedStore, captured.Id, token),
            Availability: new GeneralSatExcelCoordinator(capturedStore, captured.Id).ReadAvailability()), token);
        rows.ItemsSource = state.Rows;
        canExport = state.Availability.CanExport;
        jobHasStarted = state.Availability.NotSubmitted < state.Availability.Queries;
        // Label priority: saved packages first, then an exportable job for which SAT reported zero
        // CFDI, otherwise nothing to export.
        export.Content = state.Availability.SavedPackages > 0 ? "Guardar XML descargados y generar Excel (PDF opcional)" : state.Availability.CanExport ? "Generar reporte sin XML (SAT informó cero CFDI)" : "No hay paquetes guardados para exportar";
        if (rows.Items.Count > 0) rows.SelectedIndex = 0;
        work.Text = $"Trabajo activo: {captured.Queries[0].RequesterRfc} · {captured.RequestedFrom:dd/MM/yyyy} a {captured.RequestedThrough:dd/MM/yyyy} · {captured.Queries.Count} consultas preparadas. Filtros XML: {SatJobScopeText.XmlFilters(captured)}. El selector de periodo no modifica este trabajo.";
        status.Text = state.Availability.Summary + "\n" + state.Availability.NextAction + "\nVista local; no se realizó ninguna consulta al SAT.";
    }

    /// <summary>
    /// Recomputes states from busy, scheduleBusy, selection, savedVaultRfc and job. Disabling
    /// inputs while busy also disables the job view inside it, leaving only the footer's Detener
    /// usable.
    /// </summary>
    private void UpdateButtons()
    {
        inputs.IsEnabled = !busy; cancel.IsEnabled = busy; prepare.IsEnabled = !busy && !scheduleBusy && selection is not null;
        check.IsEnabled = prepare.IsEnabled && savedVaultRfc is null;

        // With a job loaded, the period selector and custom dates are hidden because the job's own
        // range applies.
        periodLabel.Visibility = period.Visibility = job is null ? Visibility.Visible : Visibility.Collapsed;
        customDates.Visibility = job is null && period.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        jobView.Visibility = job is null ? Visibility.Collapsed : Visibility.Visible;
        newJob.IsEnabled = !busy && !scheduleBusy && job is not null;
        openResults.IsEnabled = !busy && !scheduleBusy && LastOutputFolder is not null;
        refresh.IsEnabled = !busy && !scheduleBusy && job is not null; export.IsEnabled = !busy && !scheduleBusy && job is not null && canExport;
        connect.IsEnabled = !busy && !scheduleBusy && (job is not null || selection is not null);
        connect.Content = job is null || !jobHasStarted ? "Iniciar descarga del SAT" : "Continuar trabajo SAT";
        UpdateScheduleView();
    }

    /// <summary>
    /// Single entry point for manual work. It refuses to start while busy, owns the cancellation
    /// source and turns exceptions into status text: data and argument errors show their own
    /// message, anything else a generic one. The finally block clears busy and performs any close
    /// deferred during the run.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        if (busy) return;
        busy = true; cancellation = new CancellationTokenSource(); UpdateButtons(); status.Text = "Procesando archivos locales…";
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { status.Text = "Operación detenida. Revisa el trabajo guardado; no se publicó un Excel incompleto."; }
        catch (InvalidDataException ex) { status.Text = ex.Message; }
        catch (ArgumentException ex) { status.Text = ex.Message; }
        catch (Exception) { status.Text = "No se completó la operación local. Revisa archivos, permisos y que el destino Excel no exista. No se inició conexión al SAT."; }
        finally { busy = false; cancellation.Dispose(); cancellation = null; UpdateButtons(); if (closeAfter) Close(); }
    }
}
