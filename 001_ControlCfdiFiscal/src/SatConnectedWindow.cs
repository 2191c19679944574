/*
 * Drives one saved SAT download job for a single RFC from a WPF window. The user supplies a FIEL,
 * either as manual certificate, key and password or as a saved catalog RFC, and gives consent
 * before any work starts. The window then runs the network workflow through the local runtime and
 * publishes the downloaded XML into a chosen folder as XML, Excel and optional PDF. The
 * constructor builds the UI and reads local progress. RefreshLocal and RefreshNotice keep the
 * progress, a background XML count and any verified delivery receipt current, and Update
 * recomputes every control's state from the shared flags busy, saveRequested, routingStart, locked
 * and stopping. DownloadAsync first routes a start, which may begin a new execution store, and
 * then runs the network follow-up; SaveAvailableAsync may run alongside it, and both serialize
 * local file work through localWorkGate. Stopping, locking Windows or closing cancels every owned
 * CancellationTokenSource, and a close is deferred while work runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlCfdiFiscal
{
    internal sealed partial class SatConnectedWindow : Window
    {
        /// <summary>
        /// Not readonly: DownloadAsync swaps in a new execution store when it begins a fresh
        /// execution, and CurrentStore exposes whichever store is current.
        /// </summary>
        ControlCfdiFiscal.Services.GeneralSatJobStore store;
        /// <summary>
        /// networkInvoked becomes true once a network run starts in this window.
        /// recoveryContinuation marks that a local preparation (305, 5002 or folio) left work that
        /// the next DownloadAsync must continue in the existing active store instead of beginning a
        /// new execution.
        /// </summary>
        bool networkInvoked, recoveryContinuation;
        /// <summary>
        /// Replaced together with store in DownloadAsync by the copy returned from CopyPrimary, so
        /// job.Id and job.Queries always refer to the current store.
        /// </summary>
        ControlCfdiFiscal.Services.GeneralSatSavedJob job;
        /// <summary>
        /// Null means manual entry of certificate, key and password. Non-null means the credential
        /// comes from the saved catalog, and the constructor rejects it unless it equals the first
        /// query's requester RFC.
        /// </summary>
        readonly string? savedVaultRfc;
        /// <summary>
        /// Both boxes are read-only and are filled only by the file dialog in FileField. They are
        /// cleared on Closed, together with the password.
        /// </summary>
        readonly TextBox certificate = new() { IsReadOnly = true }, key = new() { IsReadOnly = true };
        readonly PasswordBox password = new() { MaxLength=1024 };
        readonly CheckBox consent = new() { Content="Autorizo consultar este RFC en el SAT y guardar XML/ZIP y Excel en esta PC." };
        /// <summary>
        /// Kept collapsed, but DownloadAsync still reads its selected item and passes that value to
        /// the network run, so SelectedIndex 0 decides the Excel format.
        /// </summary>
        readonly ComboBox format = new() { ItemsSource=ControlCfdiFiscal.Core.ExcelExporter.GeneralFormats, DisplayMemberPath="Name", SelectedIndex=0 };
        readonly StackPanel inputs = new();
        readonly TextBlock status = new() { TextWrapping=TextWrapping.Wrap }, activity = new() { TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,8) }, outcome = new() { Text="Trabajo preparado; aún no hay descarga completa.", TextWrapping=TextWrapping.Wrap, FontWeight=FontWeights.SemiBold, Margin=new(0,6,0,6) };
        /// <summary>
        /// Ticks once a second only between pulse.Start and pulse.Stop in DownloadAsync, refreshing
        /// the activity countdown while busy.
        /// </summary>
        readonly DispatcherTimer pulse = new() { Interval=TimeSpan.FromSeconds(1) };
        /// <summary>
        /// The latest workflow progress the window has seen; Update derives the start label and
        /// button states from it. DownloadAsync sets it to null at the start of a network run and
        /// again in its finally block, and RefreshLocal then re-reads it.
        /// </summary>
        ControlCfdiFiscal.Services.GeneralSatWorkflowResult? lastProgress;
        readonly Button start = new() { Content="Descargar y continuar pendientes", IsEnabled=false }, stop = new() { Content="Detener", IsEnabled=false }, saveAvailable = new() { Content="Guardar XML disponibles y generar Excel (PDF opcional)" }, openOutput = new() { Content="Abrir carpeta de resultados" };
        /// <summary>
        /// Owned by whichever foreground operation set busy. Each operation creates its own source,
        /// disposes it in its finally block and sets the field back to null, so RequestStopAsync
        /// may find it null.
        /// </summary>
        CancellationTokenSource? cancellation;
        /// <summary>
        /// busy marks a foreground operation and networkActive a running network session.
        /// saveRequested marks a delivery in progress. locked follows Windows lock or logoff.
        /// closing records that the user asked to close. recoveryRequired,
        /// confirmedResponseRetryAvailable, canSaveAvailable and missingLegacyMetadata are derived
        /// from each local read.
        /// </summary>
        bool busy, closing, locked, recoveryRequired, confirmedResponseRetryAvailable, canSaveAvailable, missingLegacyMetadata, networkActive, saveRequested;
        /// <summary>
        /// Created with RunContinuationsAsynchronously for each network run and completed by
        /// TrySetResult in DownloadAsync's finally block.
        /// </summary>
        TaskCompletionSource? networkCompletion;
        string? noticeStamp;
        /// <summary>
        /// noticeStamp is the progress stamp whose local XML count is current or in flight.
        /// noticeGeneration increases on each new count or store switch so that stale results from
        /// earlier counts are discarded.
        /// </summary>
        long noticeGeneration;
        ControlCfdiFiscal.Services.SatLocalXmlCount? localXmlCount;
        /// <summary>
        /// publishedXml and excelVerified come from the last applied receipt or network
        /// publication; ShowLocalNotice uses them to report an earlier verified delivery.
        /// </summary>
        int? publishedXml;
        bool excelVerified;
        /// <summary>
        /// Keyed by store.Root and job.Id. It supplies the work gate, the receipts and the
        /// TryBegin/End delivery pairing, and it is rebuilt whenever the store changes.
        /// </summary>
        ControlCfdiFiscal.Services.SatXmlDeliverySession deliverySession;
        /// <summary>
        /// automaticReady is set on Loaded, so automatic delivery waits for the window.
        /// routingStart covers DownloadAsync's preparation phase before the network run. stopping
        /// is set by RequestStopAsync and reset by the next DownloadAsync.
        /// </summary>
        bool automaticReady, deliveryComplete, routingStart, stopping;
        /// <summary>
        /// localCountCancellation belongs to the in-flight RefreshNotice count. routeCancellation
        /// belongs to DownloadAsync's routing phase, which creates it and disposes it.
        /// </summary>
        CancellationTokenSource? localCountCancellation, routeCancellation;
        /// <summary>
        /// Created just before each network run. RefreshLocal and DownloadAsync enter it as an
        /// ambient context around local reads.
        /// </summary>
        ControlCfdiFiscal.Services.SatExplicitResumeSchedule? resumeSchedule;
        CancellationTokenSource? deliveryCancellation;
        /// <summary>
        /// Holds the task of the latest automatic or routed delivery; it starts as an already
        /// completed task.
        /// </summary>
        Task deliveryTask = Task.CompletedTask;
        /// <summary>
        /// Taken from deliverySession, so it must be re-read whenever the session is replaced. The
        /// local count, delivery capture and publication, 5002 preparation, the store switch and
        /// the network run (which receives it) all wait on it.
        /// </summary>
        SemaphoreSlim localWorkGate;
        /// <summary>
        /// deliveryStatus is the last delivery message, appended to status while progress arrives.
        /// deliveredSource is the progress stamp of the applied receipt, or empty when there is
        /// none.
        /// </summary>
        string deliveryStatus = "", deliveredSource = "";
        /// <summary>
        /// Injectable through the constructor; otherwise a default instance is created.
        /// </summary>
        readonly ControlCfdiFiscal.Services.SatLocalDeliveryRuntime localRuntime;
        /// <summary>
        /// Shown only when a 5002 retry or a 305 recovery is available (see Update).
        /// </summary>
        readonly Button recover305 = new() { Content = "Preparar nuevo intento", IsEnabled = false };
        readonly TextBlock diagnosticInfo = new() { TextWrapping = TextWrapping.Wrap };
        readonly TextBlock inventorySummary = new() { Text = "Pulsa Actualizar inventario para comparar XML y metadata locales.", TextWrapping = TextWrapping.Wrap };
        readonly TextBlock inventoryDetail = new() { Text = "Selecciona un UUID para ver la causa y la acción disponible.", TextWrapping = TextWrapping.Wrap };
        readonly DataGrid inventoryRows = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, Height = 190 };
        readonly Button inventoryRefresh = new() { Content = "Actualizar inventario local" }, recoverSelected = new() { Content = "Continuar pendientes del trabajo SAT" }, querySelected = new() { Content = "Consultar estado SAT de este XML" };
        readonly Button recoverPackage = new() { Content = "Recuperar paquete pendiente", Visibility = Visibility.Collapsed };
        /// <summary>
        /// The snapshot currently on screen. SaveAvailableAsync reuses it for the inventory report,
        /// and each network run clears it because the job has changed.
        /// </summary>
        ControlCfdiFiscal.Services.SatInventorySnapshot? lastInventory;
        /// <summary>
        /// Created lazily by Trace and disposed on Closed.
        /// </summary>
        ControlCfdiFiscal.Services.SatIndividualSessionTrace? sessionTrace;

        internal ControlCfdiFiscal.Services.GeneralSatJobStore CurrentStore => store;
        internal ControlCfdiFiscal.Services.GeneralSatSavedJob CurrentJob => job;
        /// <summary>
        /// When set, it replaces the message box in Recover305Async; a false result cancels the
        /// preparation.
        /// </summary>
        internal Func<bool>? Recovery305Confirmation { get; set; }
        /// <summary>
        /// Combined outcome and status text, set after deliveries, network runs and status queries.
        /// </summary>
        internal string? LastOutcome { get; private set; }
        internal ControlCfdiFiscal.Services.OrganizedOutputResult? LastPublication { get; private set; }
        internal string? LastOutputFolder { get; private set; }
        internal string? LastExcelPath { get; private set; }
        /// <summary>
        /// Records a diagnostic phase, creating the trace on first use and tagging it Catalog or
        /// Manual by credential source. Only I/O and access failures are swallowed, so a tracing
        /// failure of those kinds does not stop the step that called it.
        /// </summary>
        void Trace(string phase, string? cause = null, int? xml = null, bool? complete = null)
        {
            try
            {
                sessionTrace ??= localRuntime.CreateDiagnostics(job.Id, savedVaultRfc is null ? "Manual" : "Catalog");
                sessionTrace.Record(phase, cause, xml, complete);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Convenience overload for manual credential entry, with no saved catalog RFC.
        /// </summary>
        internal SatConnectedWindow(ControlCfdiFiscal.Services.GeneralSatJobStore store, ControlCfdiFiscal.Services.GeneralSatSavedJob job, string? certificatePath = null) : this(store, job, certificatePath, null) { }
        /// <summary>
        /// localRuntimeForVerification lets a caller supply the runtime; otherwise a default one is
        /// used.
        /// </summary>
        internal SatConnectedWindow(ControlCfdiFiscal.Services.GeneralSatJobStore store, ControlCfdiFiscal.Services.GeneralSatSavedJob job, string? certificatePath, string? savedVaultRfc, ControlCfdiFiscal.Services.SatLocalDeliveryRuntime? localRuntimeForVerification = null)
        {
            this.store = store;
            this.job = job;
            this.savedVaultRfc = savedVaultRfc;
            localRuntime = localRuntimeForVerification ?? new();
            // The delivery session and its gate must exist before any UI event can start local
            // work.
            deliverySession = ControlCfdiFiscal.Services.SatXmlDeliverySession.For(store.Root, job.Id);
            localWorkGate = deliverySession.WorkGate;
            // The certificate path is shown only in manual mode; in catalog mode the box stays
            // empty.
            certificate.Text = savedVaultRfc is null ? certificatePath ?? "" : "";
            // Runs before any UI is built, so a mismatched catalog RFC fails construction with
            // InvalidDataException.
            if (savedVaultRfc is not null && savedVaultRfc != job.Queries[0].RequesterRfc) throw new InvalidDataException("El RFC guardado no corresponde al trabajo seleccionado.");
            Title = "Descarga SAT · Un RFC con FIEL"; ControlCfdiFiscal.Services.AdaptiveWindowLayout.Configure(this, 780, 650, 480, 360);
            // A fresh NameScope lets Named register each element by name on this window.
            NameScope.SetNameScope(this, new NameScope());
            // Two rows: a scrollable body that takes the remaining height and a footer sized to
            // its content.
            var layout = new Grid { Background = Brushes.White }; layout.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); layout.RowDefinitions.Add(new() { Height = GridLength.Auto }); Content = layout;
            // Names the inputs for accessibility, then releases automatic delivery, which
            // ConsiderAutomaticDelivery holds back until automaticReady is true.
            Loaded += (_, _) => { ControlCfdiFiscal.Services.ImporterWindowAccessibility.NameInputs(layout); automaticReady = true; ConsiderAutomaticDelivery(); };
            var content = new StackPanel { Margin=new(20,16,20,12) };
            var scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            layout.Children.Add(scroll);
            var footer = new StackPanel { Margin=new(20,0,20,14) }; Grid.SetRow(footer,1); layout.Children.Add(footer);
            content.Children.Add(Text("Descargar CFDI emitidos y recibidos",23));
            content.Children.Add(Text("FIEL: emitidos según la consulta; recibidos solo XML vigentes. Cancelaciones y cobertura total pendientes de comprobar.",14));
            // The header shows the first query's requester RFC, the requested period and the XML
            // filter text.
            content.Children.Add(Text($"RFC: {job.Queries[0].RequesterRfc}\nPeriodo: {job.RequestedFrom:dd/MM/yyyy} a {job.RequestedThrough:dd/MM/yyyy}\nFiltros XML: {SatJobScopeText.XmlFilters(job)}"));
            var inventoryPanel = new StackPanel();
            inventoryPanel.Children.Add(inventorySummary);
            // Each tuple gives the column header, the SatInventoryItem property it binds and a
            // star width. For example, UUID at 2.1 against Sentido at 0.9 makes the UUID column
            // about 2.3 times as wide.
            foreach (var (header, path, width) in new[] { ("UUID", nameof(ControlCfdiFiscal.Services.SatInventoryItem.Uuid), 2.1), ("Sentido", nameof(ControlCfdiFiscal.Services.SatInventoryItem.Direction), .9), ("Cruce", nameof(ControlCfdiFiscal.Services.SatInventoryItem.Result), 1.4), ("Estado consultado", nameof(ControlCfdiFiscal.Services.SatInventoryItem.StatusDisplay), 1.2) })
                inventoryRows.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = new(width, DataGridLengthUnitType.Star) });
            inventoryPanel.Children.Add(inventoryRows);
            inventoryPanel.Children.Add(inventoryDetail);
            inventoryPanel.Children.Add(Text("La metadata informa un estado literal de su archivo; sólo Consultar estado SAT envía UUID, RFC, total y terminación del sello al servicio público. Una consulta fallida no confirma vigencia."));
            var inventoryActions = new WrapPanel();
            inventoryActions.Children.Add(inventoryRefresh); inventoryActions.Children.Add(recoverSelected); inventoryActions.Children.Add(querySelected);
            inventoryPanel.Children.Add(inventoryActions);
            var inventoryPanel_expander = new Expander { Header = "Inventario XML / metadata y estado", Content = inventoryPanel };
            content.Children.Add(inventoryPanel_expander);
            // Expanding the panel refreshes the inventory only when no other operation holds busy.
            inventoryPanel_expander.Expanded += async (_, _) => { if (!busy) await RefreshInventoryAsync(); };
            inventoryRefresh.Click += async (_, _) => await RefreshInventoryAsync();
            recoverSelected.Click += async (_, _) => await ContinueSelectedAsync();
            querySelected.Click += async (_, _) => await CheckSelectedStatusAsync();
            // The selected row decides the continue button's label and the detail text:
            // CanPrepareFolio means a folio request for this UUID, CanContinue means continuing
            // the whole job, otherwise no automatic recovery. Update then runs because
            // recoverSelected's enabled state depends on the selection.
            inventoryRows.SelectionChanged += (_, _) => { recoverSelected.Content = inventoryRows.SelectedItem is ControlCfdiFiscal.Services.SatInventoryItem { CanPrepareFolio: true } ? "Preparar folio y continuar trabajo SAT" : "Continuar pendientes del trabajo SAT"; inventoryDetail.Text = inventoryRows.SelectedItem is ControlCfdiFiscal.Services.SatInventoryItem selected ? $"{selected.Cause}\n{(selected.CanPrepareFolio ? "Se preparará una solicitud específica para este UUID y después continuarán las demás consultas pendientes del trabajo; los envíos inciertos no se repiten." : selected.CanContinue ? "La acción continúa todas las consultas pendientes de este trabajo, incluidos folios y paquetes reutilizables; no reenvía solicitudes inciertas ni limita el SAT a este UUID." : "Sin recuperación automática de este UUID por el canal disponible. Conserva los originales.")}" : "Selecciona un UUID para ver la causa y la acción disponible."; Update(); };
            content.Children.Add(inputs);
            // Manual mode builds certificate, key and password inputs; catalog mode only shows the
            // saved RFC.
            if (savedVaultRfc is null)
            {
                FileField("Certificado .cer", certificate, "SatLiveCertificate", "*.cer");
                FileField("Llave cifrada .key", key, "SatLiveKey", "*.key");
                inputs.Children.Add(Text("Contraseña de la llave privada")); Named(password, "SatLivePassword"); inputs.Children.Add(password);
                // A typed password can change readiness, so every change re-evaluates the buttons.
                password.PasswordChanged += (_, _) => Update();
            }
            else inputs.Children.Add(Text($"Mis RFC guardados: {savedVaultRfc}. Para cambiar la FIEL, vuelve a la ventana anterior y abre el catálogo."));
            inputs.Children.Add(Text("Usa e.firma, no CSD. Descargar iniciará la conexión real con el SAT; la aceptación completa del piloto sigue pendiente."));
            inputs.Children.Add(Text(savedVaultRfc is null ? "La llave y contraseña se usan localmente en esta sesión. Al SAT se envían el certificado público y las solicitudes firmadas." : "La FIEL guardada se abre localmente para esta descarga manual. Al SAT se envían el certificado público y las solicitudes firmadas."));
            Named(format, "SatLiveFormat"); format.Visibility = Visibility.Collapsed; inputs.Children.Add(format);
            inputs.Children.Add(Text("Los registros del trabajo quedan cifrados para esta cuenta Windows; los ZIP y el Excel contienen datos fiscales sin cifrar. Puedes detener y continuar el mismo trabajo. Al bloquear Windows se detiene la sesión."));
            inputs.Children.Add(Text("Los paquetes descargados se conservan. Al terminar podrás elegir una carpeta y generar XML, Excel y PDF opcional sin repetir la consulta SAT."));
            // Swaps the string content for a wrapping TextBlock; the cast holds because the
            // initializer set a string.
            consent.Content = new TextBlock { Text = (string)consent.Content, TextWrapping = TextWrapping.Wrap };
            Named(consent, "SatLiveConsent"); inputs.Children.Add(consent);
            // Consent is part of most enable rules, so both toggles re-run Update.
            consent.Checked += (_, _) => Update(); consent.Unchecked += (_, _) => Update();
            Named(recover305, "SatLiveRecover305"); footer.Children.Add(recover305);
            recover305.Click += async (_, _) => await Recover305Async();
            // Adds the package recovery button to the footer; it stays collapsed until a package
            // is unconfirmed.
            InitializePackageRecovery(footer);
            Named(diagnosticInfo, "SatLiveDiagnostic");
            footer.Children.Add(diagnosticInfo);
            // Shows the default diagnostics folder until a session reports its own trace path.
            diagnosticInfo.Text = $"Registro por fases: {ControlCfdiFiscal.Services.SatDiagnosticTrace.DefaultFolder}";
            Named(outcome, "SatLiveOutcome"); footer.Children.Add(outcome);
            var buttons = new Grid { ColumnDefinitions = { new() { Width = new GridLength(1, GridUnitType.Star) }, new() { Width = GridLength.Auto } } };
            footer.Children.Add(buttons);
            Named(start, "SatLiveStart"); start.Padding = new(12,8,12,8); start.Margin = new(0,5,8,5); buttons.Children.Add(start);
            start.Click += async (_, _) => await DownloadAsync();
            Named(stop, "SatLiveStop"); stop.Padding = new(16,8,16,8); Grid.SetColumn(stop,1); buttons.Children.Add(stop);
            stop.Click += async (_, _) => await RequestStopAsync();
            var afterSave = new WrapPanel(); footer.Children.Add(afterSave);
            Named(saveAvailable, "SatLiveSaveAvailable"); saveAvailable.Padding=new(8,5,8,5); afterSave.Children.Add(saveAvailable);
            Named(openOutput, "SatLiveOpenOutput"); openOutput.Padding=new(8,5,8,5); afterSave.Children.Add(openOutput);
            saveAvailable.Click += async (_, _) => await SaveAvailableAsync();
            // Opening the folder is best effort: I/O, state and Win32 failures only change the
            // status text, and the results stay where they are.
            openOutput.Click += (_, _) => { if (LastOutputFolder is not null) try { localRuntime.OpenFolder(LastOutputFolder); } catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { status.Text = "Los resultados siguen guardados, pero no se pudo abrir la carpeta."; } };
            Named(status,"SatLiveStatus"); footer.Children.Add(new ScrollViewer { Content=status, MaxHeight=110, VerticalScrollBarVisibility=ScrollBarVisibility.Auto });
            Named(activity,"SatLiveActivity"); footer.Children.Add(activity);
            // While busy, recomputes the activity text from the last progress and whether
            // cancellation was requested.
            pulse.Tick += (_,_) => { if (busy) activity.Text = DescribeActivity(lastProgress, DateTimeOffset.UtcNow, cancellation?.IsCancellationRequested ?? false); };
            status.Text = "Listo para preparar el acceso. La comprobación local no valida cadena ni revocación de tu certificado; el acceso debe ser aceptado por el SAT.";
            // While any operation runs, the close is cancelled and a stop is requested. closing
            // stays true, and operations whose final steps check it call Close again once they
            // end.
            Closing += (_, e) => { closing = true; if (busy || saveRequested || routingStart) { e.Cancel = true; _ = RequestStopAsync(); } };
            // SystemEvents is a static event source, so the handler must be removed on Closed or
            // it keeps the window referenced.
            Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
            // Closing stops the timer, unsubscribes from session events, clears the credential
            // fields and disposes the trace.
            Closed += (_,_) => { pulse.Stop(); Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch; password.Clear(); certificate.Clear(); key.Clear(); sessionTrace?.Dispose(); };
            // Reads the stored progress before the first Update so the labels reflect the saved
            // job.
            RefreshLocal();
            Update();
        }

        /// <summary>
        /// SystemEvents may raise this off the UI thread, so each branch is marshalled through the
        /// Dispatcher. Lock or logoff clears the password and stops work. Unlock only clears
        /// locked, so the password must be typed again.
        /// </summary>
        void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLogoff or Microsoft.Win32.SessionSwitchReason.SessionLock) Dispatcher.BeginInvoke(() => { locked = true; password.Clear(); _ = RequestStopAsync(); Update(); });
            else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) Dispatcher.BeginInvoke(() => { locked = false; Update(); });
        }
        /// <summary>
        /// Shared text block factory; 14 is the default font size and 23 is used for the heading.
        /// </summary>
        static TextBlock Text(string text,double size=14)=>new() { Text=text, FontSize=size, TextWrapping=TextWrapping.Wrap, Margin=new(0,6,0,6) };
        /// <summary>
        /// Sets the name, registers it in the window's NameScope and applies a uniform margin.
        /// RegisterName rejects a duplicate name, so each name is used once.
        /// </summary>
        void Named(FrameworkElement field,string name){field.Name=name;RegisterName(name,field);field.Margin=new(0,5,0,5);}
        /// <summary>
        /// Adds a label and a row with the read-only path box and a chooser button. Choosing a file
        /// clears the password and unchecks consent, so a new credential choice needs fresh entry
        /// and consent.
        /// </summary>
        void FileField(string label, TextBox field, string name, string pattern)
        {
            inputs.Children.Add(Text(label)); Named(field,name); var row=new Grid{ColumnDefinitions={new(){Width=new GridLength(1,GridUnitType.Star)},new(){Width=GridLength.Auto}}}; inputs.Children.Add(row); row.Children.Add(field);
            var choose=new Button{Content="Elegir "+label,Padding=new(8,5,8,5),Margin=new(8,5,0,5)}; Grid.SetColumn(choose,1); choose.Click+=(_,_)=>{var d=new Microsoft.Win32.OpenFileDialog{Filter=label+"|"+pattern};if(d.ShowDialog(this)==true){field.Text=d.FileName;password.Clear();consent.IsChecked=false;}Update();}; row.Children.Add(choose);
        }
        /// <summary>
        /// Recomputes every control's state from the shared flags and the current progress. It is
        /// called after almost every state change.
        /// </summary>
        void Update()
        {
            // action is true while a foreground operation, a delivery or the start routing runs.
            // Stop stays enabled during any of them until a stop is already in progress.
            bool action=busy||saveRequested||routingStart; inputs.IsEnabled=!action&&!locked; stop.IsEnabled=action&&!stopping;
            // Catalog mode is always ready; manual mode needs a password, a certificate and a key.
            // The SecurePassword copy is disposed by using. A 5002 retry needs no credential,
            // while 305 recovery also needs readiness.
            using var secure=password.SecurePassword; bool ready=savedVaultRfc is not null || (secure.Length>0&&certificate.Text.Length>0&&key.Text.Length>0); UpdatePackageRecovery(action,ready); recover305.IsEnabled=!action&&!locked&&(confirmedResponseRetryAvailable||(recoveryRequired&&ready)); recover305.Visibility=confirmedResponseRetryAvailable||recoveryRequired?Visibility.Visible:Visibility.Collapsed;
            // The label precedence runs: XML finished but not completely delivered for this exact
            // stamp; accepted folios after a 305; XML finished (stored versions 5 and 6 review the
            // local delivery, others continue metadata); missing legacy metadata; every request
            // NotAttempted; otherwise continue.
            bool resumableDelivery=lastProgress?.XmlLocallyFinished==true && (!deliveryComplete || deliveredSource!=ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(lastProgress)); start.Content=resumableDelivery?"Completar entrega XML":lastProgress?.HasRejectedRequest305==true&&lastProgress.CanFollowAcceptedRequests?"Continuar folios aceptados":lastProgress?.XmlLocallyFinished==true?(job.StoredVersion is 5 or 6)?"XML completos; revisar entrega local":"Continuar metadata pendiente":missingLegacyMetadata?"Solicitar metadata faltante del trabajo anterior":lastProgress?.Requests.All(p=>p.State==ControlCfdiFiscal.Services.GeneralSatRequestState.NotAttempted)==true?"Iniciar descarga del SAT":"Continuar pendientes del SAT";
            // While busy, Start is enabled only when a network run is active and a resumable
            // delivery exists. Otherwise it needs idle, consent and readiness. Saving stays
            // possible during a network run because the delivery shares the gate instead of
            // needing idle.
            start.IsEnabled=!locked&&!saveRequested&&!routingStart&&(!busy||(networkActive&&resumableDelivery))&&(resumableDelivery||(!busy&&consent.IsChecked==true&&ready)); saveAvailable.IsEnabled=lastProgress is not null&&(!busy||networkActive)&&!saveRequested&&!routingStart&&!locked&&!closing&&canSaveAvailable; bool completeXml=lastProgress?.XmlLocallyFinished==true;
            saveAvailable.Content=completeXml?"Guardar XML completos y generar Excel (PDF opcional)":"Guardar XML parciales disponibles y generar Excel (PDF opcional)";
            // The tooltip distinguishes a complete delivery, a snapshot taken during live
            // follow-up and a manual partial delivery.
            saveAvailable.ToolTip=completeXml?"La entrega completa de XML no depende de la metadata. Se usa el selector final aprobado.":networkActive?"Guarda una copia estable de los XML disponibles y continúa el seguimiento de los pendientes.":"Entrega parcial manual; no confirma que hayan terminado todas las consultas XML.";
            openOutput.IsEnabled = LastOutputFolder is not null;
            inventoryRefresh.IsEnabled = !action && !locked;
            // Continue-selected needs idle, consent, readiness and a continuable row. After a 305
            // it is allowed only for non-folio rows when accepted requests can still be followed,
            // and non-folio rows also need Start to be enabled.
            recoverSelected.IsEnabled = !action && !locked && (lastProgress?.HasRejectedRequest305 != true || lastProgress.CanFollowAcceptedRequests && inventoryRows.SelectedItem is ControlCfdiFiscal.Services.SatInventoryItem { CanPrepareFolio: false }) && consent.IsChecked == true && ready && inventoryRows.SelectedItem is ControlCfdiFiscal.Services.SatInventoryItem { CanContinue: true } && (start.IsEnabled || inventoryRows.SelectedItem is ControlCfdiFiscal.Services.SatInventoryItem { CanPrepareFolio: true });
            // A status query needs a row with XML whose cross result is not the conflict text.
            querySelected.IsEnabled = !action && !locked && inventoryRows.SelectedItem is ControlCfdiFiscal.Services.SatInventoryItem selected && selected.HasXml && selected.Result != "XML en conflicto";
        }
        /// <summary>
        /// Synchronously reads stored progress under the resume context and re-derives the recovery
        /// and save flags. With replaceStatus false the caller's own status text is kept. On a read
        /// failure all four flags are cleared, so no recovery or save is offered.
        /// </summary>
        void RefreshLocal(bool replaceStatus=true)
        {
            using var routeScope=ControlCfdiFiscal.Services.SatExplicitResumeContext.Enter(resumeSchedule);
            try
            {
                var progress=localRuntime.ReadLocal(store,job.Id);
                lastProgress=progress;
                // A 305 rejection requires recovery when it is on a CFDI request, or on any
                // request once XML is locally finished.
                recoveryRequired=progress.Requests.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatRequestState.Rejected305 && (p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi || progress.XmlLocallyFinished));
                // Only a CFDI request answered with code 5002 and left without tracking qualifies
                // for the credential-free retry.
                confirmedResponseRetryAvailable=progress.Requests.Any(p=>p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi&&p.State==ControlCfdiFiscal.Services.GeneralSatRequestState.ResponseWithoutTracking&&p.ResponseCode=="5002");
                canSaveAvailable=ControlCfdiFiscal.Services.GeneralSatExcelCoordinator.Availability(progress.Requests,progress.Tracking,progress.Packages).CanExport;
                missingLegacyMetadata=store.NeedsMetadataExtension(job.Id);
                if(replaceStatus){status.Text=Describe(progress);outcome.Text=OutcomeTitle(progress,null);}
                // Fire-and-forget: RefreshNotice is async void and continues after this method
                // returns.
                RefreshNotice(progress);
            }
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
            {
                recoveryRequired=false;confirmedResponseRetryAvailable=false;canSaveAvailable=false;missingLegacyMetadata=false;
                if(replaceStatus){status.Text="No se pudo leer el estado local. Conserva el trabajo para revisión.";outcome.Text="Estado local pendiente de revisión";}
            }
        }

        /// <summary>
        /// async void, so every exception must be handled inside. For the same stamp, with a count
        /// in flight or already done, it only restores a pending receipt and re-shows the notice.
        /// Otherwise it starts a new generation, cancels the previous count, and counts under the
        /// gate on a worker thread.
        /// </summary>
        async void RefreshNotice(ControlCfdiFiscal.Services.GeneralSatWorkflowResult progress)
        {
            var stamp=ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(progress);
            if(stamp==noticeStamp&&(localCountCancellation!=null||localXmlCount?.Xml!=null))
            {
                if(deliveredSource!=stamp&&deliverySession.Receipt(stamp)!=null)
                    await RestoreDeliveryAsync(progress);
                if(closing)return;
                ShowLocalNotice(progress);ConsiderAutomaticDelivery();return;
            }
            // Bumping the generation makes any earlier count drop its result when it finishes.
            noticeStamp=stamp;localXmlCount=null;var generation=++noticeGeneration;
            ShowLocalNotice(progress);
            var observed=progress;
            CancellationTokenSource? previous=localCountCancellation;
            var owned=new CancellationTokenSource();localCountCancellation=owned;
            // The previous count is cancelled without waiting; its own finally block disposes its
            // source.
            if(previous!=null)_=CancelOwnedAsync(previous);
            ControlCfdiFiscal.Services.SatLocalXmlCount count;
            try{
                try{
                    await localWorkGate.WaitAsync(owned.Token);
                    try{
                    (observed,count)=await Task.Run(async()=>{var read=localRuntime.ReadLocal(store,job.Id);int attempt=0;ControlCfdiFiscal.Services.SatLocalXmlCount found;while(true){owned.Token.ThrowIfCancellationRequested();read=localRuntime.ReadLocal(store,job.Id);found=localRuntime.ReadCount(store,job.Id,read,owned.Token);if(found.Xml!=null||attempt==2)break;await Task.Delay(80,owned.Token).ConfigureAwait(false);attempt++;}return (read,found);},owned.Token);
                    }finally{localWorkGate.Release();}
                }
                catch(OperationCanceledException){if(generation==noticeGeneration)noticeStamp=null;return;}
                catch(Exception ex){count=ControlCfdiFiscal.Services.SatLocalXmlCounter.Failure(ex);}
            }
            finally{if(ReferenceEquals(localCountCancellation,owned))localCountCancellation=null;owned.Dispose();}
            // A newer generation or a closing window makes this result stale, so it is discarded.
            if(generation!=noticeGeneration||closing)return;
            // The stamp is kept only for a successful count, so a failed count is retried on the
            // next refresh.
            lastProgress=observed;localXmlCount=count;noticeStamp=count.Xml==null?null:ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(observed);
            canSaveAvailable=ControlCfdiFiscal.Services.GeneralSatExcelCoordinator.Availability(observed.Requests,observed.Tracking,observed.Packages).CanExport;
            recoveryRequired=observed.Requests.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatRequestState.Rejected305 && (p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi || observed.XmlLocallyFinished));
            confirmedResponseRetryAvailable=observed.Requests.Any(p=>p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi&&p.State==ControlCfdiFiscal.Services.GeneralSatRequestState.ResponseWithoutTracking&&p.ResponseCode=="5002");
            // Restoring a receipt awaits verification, so the generation and closing checks are
            // repeated afterwards.
            await RestoreDeliveryAsync(observed);
            if(generation!=noticeGeneration||closing)return;
            ShowLocalNotice(lastProgress??progress);Update();ConsiderAutomaticDelivery();
        }
        /// <summary>
        /// recorded means the applied receipt belongs to this exact progress stamp. Only then does
        /// the text claim a complete verified delivery or pass verified Excel to the counter
        /// description.
        /// </summary>
        void ShowLocalNotice(ControlCfdiFiscal.Services.GeneralSatWorkflowResult progress)
        {
            bool recorded=deliveredSource==ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(progress);
            outcome.Text=(recorded&&deliveryComplete?"Entrega XML completa comprobada. ":progress.XmlLocallyFinished?"Descarga XML completa; entrega local pendiente. ":"")+ControlCfdiFiscal.Services.SatLocalXmlCounter.Describe(progress,localXmlCount,publishedXml,excelVerified&&recorded,false);
            // An older verified delivery is mentioned together with a prompt to update it for the
            // newer progress.
            if(excelVerified&&!recorded&&publishedXml is not null) outcome.Text+=$" Entrega anterior comprobada: {publishedXml} XML; hay avance nuevo para actualizarla.";
            // LastOutcome is published only once a delivery exists or one is running.
            if(deliveredSource.Length>0||saveRequested) LastOutcome=outcome.Text+"\n"+status.Text;
        }

        /// <summary>
        /// Verifies a stored receipt off the UI thread, then applies it only if lastProgress still
        /// has the same stamp, because progress may advance during verification.
        /// </summary>
        async Task RestoreDeliveryAsync(ControlCfdiFiscal.Services.GeneralSatWorkflowResult progress)
        {
            string source=ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(progress);
            var receipt=deliverySession.Receipt(source);bool valid=receipt!=null;
            if(valid)valid=await Task.Run(()=>localRuntime.VerifyReceipt(receipt!));
            if(valid&&!closing&&lastProgress is not null&&source==ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(lastProgress))ApplyReceipt(receipt!);
        }
        /// <summary>
        /// Copies the receipt into the window's output and delivery state.
        /// </summary>
        void ApplyReceipt(ControlCfdiFiscal.Services.SatLocalDeliveryReceipt receipt)
        {
            deliveredSource=receipt.Source;LastOutputFolder=receipt.Root;LastExcelPath=receipt.ExcelPath;
            excelVerified=true;publishedXml=receipt.Xml;deliveryComplete=receipt.Complete;
        }
        /// <summary>
        /// Starts an unattended delivery only when the window is loaded, idle or only networking,
        /// and not locked, stopping, saving or routing. CanOffer must accept the progress, and this
        /// stamp must not already have a complete delivery. The task is stored, not awaited.
        /// </summary>
        void ConsiderAutomaticDelivery()
        {
            if(!automaticReady||closing||locked||stopping||saveRequested||routingStart||(busy&&!networkActive)||lastProgress is null||!ControlCfdiFiscal.Services.SatXmlDeliverySession.CanOffer(lastProgress,localXmlCount)||(deliveryComplete&&deliveredSource==ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(lastProgress)))return;
            deliveryTask=SaveAvailableAsync(true);
        }
        /// <summary>
        /// Publishes a stable snapshot of the XML already saved into the chosen folder, verifies
        /// it and remembers it as the delivery of that exact progress stamp. The network follow-up
        /// may keep running meanwhile; both take the same local work gate.
        /// </summary>
        async Task SaveAvailableAsync(bool automatic=false)
        {
            // A delivery already running or a closing window refuses a new one.
            if(lastProgress is null||closing||locked||saveRequested)return;
            var source=ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(lastProgress);
            // The delivery session may refuse a start for this stamp; the automatic flag goes with
            // the request.
            if(!deliverySession.TryBegin(source,automatic))return;
            // Set before the output chooser so inputs lock and Closing defers while the user
            // chooses.
            saveRequested=true;Update();
            var owned=new CancellationTokenSource();deliveryCancellation=owned;
            try
            {
                var selection=localRuntime.ChooseOutput(this,job);
                // A null selection means the user declined; nothing is written.
                if(selection is null){status.Text="Entrega no iniciada; los paquetes y XML se conservan.";return;}
                // The intent is held until the try block ends, covering publication and
                // verification.
                using var intent=localRuntime.AcquireIntent(store,job.Id);
                ControlCfdiFiscal.Services.SatXmlPublicationSnapshot snapshot;ControlCfdiFiscal.Services.OrganizedOutputResult result;
                // The gate is held only for capture, publication and the report; verification runs
                // after release so network follow-up can resume.
                await localWorkGate.WaitAsync(owned.Token);
                try
                {
                    snapshot=await Task.Run(()=>localRuntime.Capture(store,job,owned.Token),owned.Token);
                    result=await Task.Run(()=>localRuntime.PublishSnapshot(store,snapshot,selection,owned.Token),owned.Token);
                    // The inventory summary goes beside the delivery: the one on screen, or read afresh.
                    var inventory=lastInventory??await Task.Run(()=>new ControlCfdiFiscal.Services.GeneralSatInventoryCoordinator(store,job.Id).Read(owned.Token),owned.Token);
                    var report=await Task.Run(()=>ControlCfdiFiscal.Services.SatInventoryReportWriter.Write(result.Root,inventory,result),owned.Token);
                    // Record copy with the report path added.
                    result=result with{InventoryReportPath=report};
                }
                finally{localWorkGate.Release();}
                LastPublication=result;LastOutputFolder=result.Root;LastExcelPath=result.FirstExcel;
                // Verification runs outside the gate on a worker thread.
                bool verified=await Task.Run(()=>localRuntime.VerifyResult(result,selection));
                // A delivery counts as complete only when it verifies, the snapshot was complete
                // and the publication needs no review.
                var receipt=new ControlCfdiFiscal.Services.SatLocalDeliveryReceipt(snapshot.Source??source,result.Root,result.FirstExcel,
                    result.RecoveryPath,result.AvailableXml,verified&&snapshot.Complete&&!result.NeedsReview,selection.Pdf);
                // Only a verified delivery is remembered and applied; an unverified one leaves the
                // previous receipt state in place.
                if(verified){deliverySession.Remember(receipt);ApplyReceipt(receipt);}
                deliveryStatus=verified
                    ?$"Entrega local comprobada: {result.AvailableXml} XML en {result.Root}."
                    :"La entrega se guardó, pero no se pudo comprobar; revisa la carpeta antes de usarla.";
                // The title uses the state captured in the snapshot, not the possibly newer
                // lastProgress.
                status.Text=deliveryStatus;outcome.Text=OutcomeTitle(snapshot.State,result);
                Trace("DELIVERY",verified?null:"UNVERIFIED",result.AvailableXml,receipt.Complete);
            }
            catch(OperationCanceledException){if(!closing)status.Text="Entrega detenida; los paquetes y XML se conservan.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                if(!closing)status.Text="No se completó la entrega local: "+ex.Message+" Los paquetes se conservan.";
                Trace("DELIVERY",ex.GetType().Name);
            }
            finally
            {
                // End pairs with TryBegin and runs on every path. The cancellation field is
                // cleared only if it is still this call's own source.
                deliverySession.End();saveRequested=false;
                if(ReferenceEquals(deliveryCancellation,owned))deliveryCancellation=null;owned.Dispose();
                if(!closing)Update();
            }
        }
        /// <summary>
        /// Receives progress posted by Progress&lt;T&gt; during a network run. While stopping it
        /// only records the progress and leaves the status and notices alone. Otherwise it
        /// refreshes the status with any delivery message, re-derives canSaveAvailable and triggers
        /// a notice refresh.
        /// </summary>
        void ObserveWorkflowProgress(ControlCfdiFiscal.Services.GeneralSatWorkflowResult progress)
        {
            if(stopping){lastProgress=progress;return;}
            lastProgress=progress;
            status.Text=Describe(progress)+(deliveryStatus.Length>0?"\n"+deliveryStatus:"");
            canSaveAvailable=ControlCfdiFiscal.Services.GeneralSatExcelCoordinator.Availability(
                progress.Requests,progress.Tracking,progress.Packages).CanExport;
            RefreshNotice(progress);
            Update();
        }
        /// <summary>
        /// Checks that the credential's certificate matches the job's first requester RFC, then
        /// asks the submission coordinator to prepare new 305 attempts, keyed by the SHA-256 of the
        /// certificate in hex. A 32-byte hash gives 64 hex characters. The certificate copy is
        /// zeroed even when a step throws.
        /// </summary>
        internal static IReadOnlyList<ControlCfdiFiscal.Core.SatDownloadDirection> PrepareIndividualRecovery305(
            ControlCfdiFiscal.Services.GeneralSatJobStore store,string jobId,
            ControlCfdiFiscal.Core.LocalRsaCredential credential,bool confirmed,
            CancellationToken cancellation=default)
        {
            var certificate=credential.CopyPublicCertificate();
            try
            {
                if(!ControlCfdiFiscal.Core.CertificateRfcIdentity.MatchesDownloadRfc(certificate,store.Open(jobId).Queries[0].RequesterRfc))
                    throw new InvalidOperationException("La e.firma no corresponde a este trabajo.");
                return new ControlCfdiFiscal.Services.GeneralSatSubmissionCoordinator(store,jobId)
                    .PrepareRejected305(confirmed,Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(certificate)),cancellation);
            }
            finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(certificate);}
        }
        /// <summary>
        /// Opens the FIEL with the job's requester RFC and the catalog RFC, passing the moment of
        /// opening to the runtime.
        /// </summary>
        ControlCfdiFiscal.Core.LocalRsaCredential OpenChosen(
            string cer,string keyPath,System.Security.SecureString secret,DateTimeOffset now)
            => localRuntime.OpenCredential(cer,keyPath,job.Queries[0].RequesterRfc,savedVaultRfc,secret,now);

        /// <summary>
        /// A 5002 retry takes the credential-free path. A 305 preparation needs confirmation, then
        /// copies the paths and password and clears the password and consent, so the user must
        /// authorize the download again after preparing.
        /// </summary>
        async Task Recover305Async()
        {
            if(!recover305.IsEnabled||busy)return;
            if(confirmedResponseRetryAvailable){await RecoverConfirmedResponseAsync();return;}
            if(!(Recovery305Confirmation?.Invoke()??
                MessageBox.Show(this,"Preparar un nuevo intento solo para los rechazos 305 de este trabajo.\nConfirma que revisaste la e.firma. Se conservan los intentos anteriores, folios aceptados y envíos inciertos.\nEsta preparación es local; después tendrás que autorizar e iniciar la conexión.","Preparación explícita de SAT 305",MessageBoxButton.YesNo,MessageBoxImage.Question)==
                MessageBoxResult.Yes))return;
            string cer=certificate.Text,keyPath=key.Text;
            // SecurePassword returns a copy; it is disposed in the finally block.
            var secret=password.SecurePassword;
            IDisposable? catalogUse=null;
            password.Clear();consent.IsChecked=false;busy=true;
            cancellation=new CancellationTokenSource();Update();
            status.Text="Comprobando e.firma y preparando un intento nuevo localmente.";
            try
            {
                // Preparation needs an active execution store.
                if(store.Active is null)throw new InvalidOperationException();
                // Held until the finally block.
                catalogUse=localRuntime.AcquireCredentialUse(savedVaultRfc);
                var directions=await Task.Run(()=>
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    // The credential is opened and disposed on the worker thread, within the
                    // preparation.
                    using var credential=OpenChosen(cer,keyPath,secret,DateTimeOffset.UtcNow);
                    return PrepareIndividualRecovery305(store,job.Id,credential,true,
                        cancellation.Token);
                },cancellation.Token);
                // Marks the preparation so the next download continues in this active store.
                recoveryContinuation=true;RefreshLocal();
                // directions lists the directions for which new attempts were prepared.
                status.Text="Preparación local terminada para "+string.Join(", ",directions)+
                    ". Ingresa nuevamente la contraseña, autoriza y pulsa Descargar. El historial anterior se conserva.";
            }
            catch(OperationCanceledException){RefreshLocal();status.Text="Preparación detenida. Revisa el estado guardado antes de continuar.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException or ArgumentException)
            {RefreshLocal();status.Text="No se preparó el intento. Solo admite un rechazo 305 confirmado sin seguimiento ni paquetes; conserva el historial.";}
            finally
            {
                catalogUse?.Dispose();
                secret.Dispose();cancellation.Dispose();cancellation=null;busy=false;
                consent.IsChecked=false;password.Clear();Update();
                // A close requested during preparation is carried out now.
                if(closing)Close();
            }
        }
        /// <summary>
        /// Prepares retries for 5002 responses with no credential and no connection. It cancels the
        /// local count first so the gate is not held up, then keeps the gate for the whole
        /// candidate loop and counts each prepared candidate. A return mid-loop still runs both
        /// finally blocks.
        /// </summary>
        async Task RecoverConfirmedResponseAsync()
        {
            busy=true;cancellation=new CancellationTokenSource();Update();
            status.Text="Revisando evidencia local del rechazo; sin acceso a e.firma ni conexión SAT.";
            try
            {
                if(store.Active is null)throw new InvalidOperationException("El intento anterior ya no está activo.");
                var token=cancellation.Token;int count=0;
                // The count would otherwise keep the gate for its retries.
                await CancelOwnedAsync(localCountCancellation);
                await localWorkGate.WaitAsync(token);
                try
                {
                    foreach(var candidate in await Task.Run(()=>localRuntime.ConfirmedResponseCandidates(store,job.Id),token))
                    {
                        token.ThrowIfCancellationRequested();
                        if(closing||locked)return;
                        if(await Task.Run(()=>localRuntime.PrepareConfirmedResponseRetry(store,job.Id,candidate,token),token))
                        {count++;recoveryContinuation=true;}
                    }
                }
                finally{localWorkGate.Release();}
                // false keeps the status text written just below.
                RefreshLocal(false);
                status.Text=count>0
                    ?$"Nuevo intento preparado para {count} consulta(s) con rechazo SAT 5002. No se envió ninguna solicitud; autoriza Descargar cuando quieras volver a intentar."
                    :"No hay un rechazo 5002 recuperable sin seguimiento ni paquetes; no se envió otra solicitud.";
            }
            catch(OperationCanceledException){status.Text="Preparación detenida; no se envió otra solicitud.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException or ArgumentException or UnauthorizedAccessException)
            {status.Text="No se preparó otro intento: "+ex.Message;}
            finally
            {cancellation.Dispose();cancellation=null;busy=false;consent.IsChecked=false;password.Clear();Update();if(closing)Close();}
        }

        /// <summary>
        /// Runs in two phases. Routing, under routingStart and routeCancellation, may switch
        /// stores, confirm unconfirmed requests or hand off to delivery. The network phase, under
        /// busy and cancellation, opens the FIEL and runs the follow-up.
        /// </summary>
        async Task DownloadAsync()
        {
            // Re-entry while busy is accepted only during an active network run whose XML is
            // finished, which routes to delivery. EnsureWork is evaluated last, so it runs only
            // when every other guard passes.
            if(!start.IsEnabled||saveRequested||routingStart||(busy&&(!networkActive||lastProgress?.XmlLocallyFinished!=true))||!ControlCfdiFiscal.Services.LicensingAccess.EnsureWork(this, job.Queries[0].RequesterRfc))return;
            Trace("START_REQUEST");
            // The session trace is the ambient individual trace for the whole method.
            using var individualTrace=ControlCfdiFiscal.Services.SatIndividualTraceContext.Enter(sessionTrace);
            stopping=false;routingStart=true;routeCancellation=new();Update();
            try{
                // A new execution begins unless the window is busy, XML is finished but
                // undelivered, or an active store can be reused. Reuse requires that no network
                // run has happened yet, or that a recovery preparation set recoveryContinuation.
                // For example, after a finished run with pending XML and no preparation, a fresh
                // store is begun.
                if(!(busy||store.Active!=null&&(!networkInvoked||recoveryContinuation)||lastProgress?.XmlLocallyFinished==true&&!deliveryComplete))
                {
                    if(localCountCancellation!=null)await CancelOwnedAsync(localCountCancellation);
                    // Keeps the gate it acquired, because localWorkGate is replaced inside and the
                    // release must go to the same semaphore.
                    var gate=localWorkGate;
                    await gate.WaitAsync();
                    try
                    {
                        var previous=store;
                        var primary=store.OpenPrimary(job.Id,false);
                        // The new store is begun on the shared root off the UI thread. The job is
                        // copied from the primary, and the previous active execution is disposed.
                        var next=await Task.Run(()=>ControlCfdiFiscal.Services.GeneralSatJobStore.BeginExecution(previous.SharedRoot));
                        job=next.CopyPrimary(primary);store=next;previous.Active?.Dispose();
                        deliverySession=ControlCfdiFiscal.Services.SatXmlDeliverySession.For(store.Root,job.Id);localWorkGate=deliverySession.WorkGate;
                        // Resets every delivery and notice value for the new store; the generation
                        // bump invalidates counts still in flight.
                        lastProgress=null;localXmlCount=null;publishedXml=null;excelVerified=false;deliveryComplete=false;deliveredSource="";deliveryStatus="";noticeStamp=null;noticeGeneration++;
                        LastOutcome=null;LastPublication=null;LastOutputFolder=null;LastExcelPath=null;resumeSchedule=null;
                    }
                    finally{gate.Release();}
                }
                // The continuation marker is consumed once the store is chosen.
                recoveryContinuation=false;
                await localWorkGate.WaitAsync(routeCancellation.Token);
                try
                {
                    using(ControlCfdiFiscal.Services.SatExplicitResumeContext.Enter(resumeSchedule))
                        lastProgress=await Task.Run(()=>localRuntime.ReadLocal(store,job.Id),routeCancellation.Token);
                }
                finally{localWorkGate.Release();}
                // Unconfirmed requests are offered only while XML is unfinished. After the dialog,
                // closing, locking and consent are checked again because they can change while it
                // is open. A null decision list cancels the start.
                if(!lastProgress.XmlLocallyFinished)
                {
                    var candidates=await Task.Run(()=>localRuntime.UnconfirmedCandidates(store,job.Id),routeCancellation.Token);
                    if(candidates.Count>0)
                    {
                        var decisions=localRuntime.ConfirmUnconfirmedStart(this,candidates);
                        routeCancellation.Token.ThrowIfCancellationRequested();
                        if(closing||locked||consent.IsChecked!=true)return;
                        if(decisions is null){status.Text="Inicio cancelado; historial y acceso conservados. No se prepararon ni enviaron nuevas solicitudes.";return;}
                        foreach(var decision in decisions)
                        {
                            await Task.Run(()=>localRuntime.PrepareUnconfirmedRetry(store,job.Id,decision,routeCancellation.Token),routeCancellation.Token);
                        }
                        // Re-read so the later checks see the prepared retries.
                        lastProgress=await Task.Run(()=>localRuntime.ReadLocal(store,job.Id),routeCancellation.Token);
                    }
                }
            }
            catch(OperationCanceledException){return;}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {status.Text="No se pudo preparar el inicio. El historial se conserva. "+ControlCfdiFiscal.Services.ImporterFailure.Describe(ex);return;}
            finally{routeCancellation.Dispose();routeCancellation=null;routingStart=false;Update();if(closing&&!busy&&!saveRequested)Close();}
            if(closing||locked||saveRequested)return;
            // Stops when neither delivery nor a network operation is possible.
            if(lastProgress?.XmlLocallyFinished!=true&&!ControlCfdiFiscal.Services.SatBatchPresentation.HasNetworkOperation(lastProgress))
            {
                status.Text="No hay una consulta que pueda continuar automáticamente. Consulta el resultado de emitidos y recibidos y los archivos disponibles.";
                Update();return;
            }
            // Finished but undelivered XML goes to delivery instead of the network.
            if(lastProgress?.XmlLocallyFinished==true&&!(deliveryComplete&&deliveredSource==ControlCfdiFiscal.Services.SatLocalXmlCounter.Stamp(lastProgress)))
            {deliveryTask=SaveAvailableAsync();await deliveryTask.ConfigureAwait(true);return;}
            // A 305 with no followable accepted requests prepares nothing.
            if(lastProgress!=null&&lastProgress.HasRejectedRequest305&&!lastProgress.CanFollowAcceptedRequests)
            {status.Text="No hay folios aceptados pendientes que puedan continuar. Revisa la solicitud 305 conservada; no se preparó otra solicitud.";Update();return;}
            // After a 305 only accepted folios are followed, and this also suppresses the legacy
            // metadata extension request.
            bool followAcceptedOnly=lastProgress?.HasRejectedRequest305==true;
            networkInvoked=true;
            // A schedule that cannot be read stops the start before any credential is opened.
            try{resumeSchedule=new(store.SharedRoot,null);}catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException){status.Text="No se reanudó: la indicación de espera requiere revisión. "+ControlCfdiFiscal.Services.ImporterFailure.Describe(ex);return;}
            using var resumeScope=ControlCfdiFiscal.Services.SatExplicitResumeContext.Enter(resumeSchedule);
            // Captures the paths, the format and a password copy, then clears the password. It
            // marks busy and network activity and sets a two-hour deadline. lastProgress is
            // cleared so the labels reset until the first report.
            string cer=certificate.Text,keyPath=key.Text;var selected=((ControlCfdiFiscal.Core.GeneralExcelFormatChoice)format.SelectedItem).Value;var secret=password.SecurePassword;password.Clear();busy=true;networkActive=true;networkCompletion=new(TaskCreationOptions.RunContinuationsAsynchronously);cancellation=new();cancellation.CancelAfter(TimeSpan.FromHours(2));lastProgress=null;pulse.Start();Update();status.Text="Abriendo la e.firma localmente…";ControlCfdiFiscal.Core.LocalRsaCredential? credential=null;IDisposable? catalogUse=null;string outcomeCode="Completed";var acceptProgress=true;
            // Progress<T> posts reports asynchronously, so reports arriving after acceptProgress
            // is cleared are dropped.
            void observe(ControlCfdiFiscal.Services.GeneralSatWorkflowResult r){ if(busy&&acceptProgress)ObserveWorkflowProgress(r); }
            // Called from the worker, so the UI update is marshalled through the Dispatcher.
            void traceDetail(string path)=>Dispatcher.BeginInvoke(()=>{diagnosticInfo.Text=$"Registro de esta sesión: {path}";});
            try
            {
                await localRuntime.BeforeNetworkAsync(cancellation.Token);
                Trace("CREDENTIAL_OPEN_START");catalogUse=localRuntime.AcquireCredentialUse(savedVaultRfc);
                // The password copy is disposed as soon as the credential opening finishes,
                // whether it succeeded or failed.
                try{credential=await Task.Run(()=>OpenChosen(cer,keyPath,secret,DateTimeOffset.UtcNow),cancellation.Token);}
                finally{secret.Dispose();}
                Trace("CREDENTIAL_OPEN_END");cancellation.Token.ThrowIfCancellationRequested();status.Text="Conectando al SAT. Conserva abierta esta ventana…";
                // Created on the UI thread, so Progress<T> posts each report back to it.
                var reporter=new Progress<ControlCfdiFiscal.Services.GeneralSatWorkflowResult>(observe);
                var token=cancellation.Token;
                // The network run gets the gate so its local writes serialize with counts and
                // deliveries.
                var result=await Task.Run(()=>localRuntime.RunNetworkAsync(store,job.Id,credential,selected,r=>((IProgress<ControlCfdiFiscal.Services.GeneralSatWorkflowResult>)reporter).Report(r),token,traceDetail,localWorkGate,missingLegacyMetadata&&!followAcceptedOnly),token);
                // Derives the trace code. For example, with no failure before sending, no cycle
                // limit, XML finished and 1 pending plus 0 review metadata queries, the code is
                // XmlCompleteMetadataPending; with 0 plus 0 it is Completed.
                outcomeCode=result.FollowUp.Last.FailureBeforeSend=="METADATA_PREPARACION_PENDIENTE"
                    ?result.FollowUp.Last.XmlLocallyFinished?"XmlCompleteMetadataPreparationPending":"XmlReviewMetadataPreparationPending"
                    :result.FollowUp.Stop==ControlCfdiFiscal.Services.GeneralSatFollowUpStop.CycleLimit?"CycleLimit":result.FollowUp.Last.XmlLocallyFinished
                        ?result.FollowUp.Last.PendingMetadataQueries+result.FollowUp.Last.ReviewMetadataQueries>0?"XmlCompleteMetadataPending":"Completed":"XmlPending";
                // Progress is cut off before the final text is written, so no late report
                // overwrites it.
                acceptProgress=false;
                // The final text adds a cycle-limit note, then either the publication summary, the
                // last delivery message, a save hint or the saved Excel path.
                status.Text=Describe(result.FollowUp.Last)+
                    (result.FollowUp.Stop==ControlCfdiFiscal.Services.GeneralSatFollowUpStop.CycleLimit?
                    "\nSe alcanzó el límite de consultas de esta sesión. Puedes continuar el trabajo.":"")+
                    (result.Publication is not null?"\n"+result.Publication.Summary:
                        excelVerified?"\n"+deliveryStatus:
                        result.Excel==null?"\nLa entrega local puede retomarse con Guardar sin repetir la consulta SAT.":"\nExcel guardado: "+result.Excel.Path);
                if(result.FollowUp.Last.FailureBeforeSend=="METADATA_PREPARACION_PENDIENTE")
                    status.Text+=result.FollowUp.Last.XmlLocallyFinished
                        ?"\nXML terminados. La preparación de metadata requiere revisión y no impide guardar la entrega XML."
                        :"\nLa preparación de metadata requiere revisión. Los XML disponibles pueden guardarse como entrega parcial.";
                outcome.Text=OutcomeTitle(result.FollowUp.Last,result.Publication);
                LastOutcome=outcome.Text+"\n"+status.Text;
                if(result.Publication is not null){LastPublication=result.Publication;LastOutputFolder=result.Publication.Root;}
                // The Excel path prefers the first publication delivery that has one, then the
                // run's Excel, then the earlier path.
                LastExcelPath=result.Publication?.Deliveries.FirstOrDefault(p=>p.ExcelPath!=null)?.ExcelPath??
                    result.Excel?.Path??LastExcelPath;
                if(result.Publication is { } publication){excelVerified=LastExcelPath!=null;publishedXml=publication.AvailableXml;}
            }
            catch(OperationCanceledException)
            {
                // Stopped separates a user or system stop from the two-hour deadline and other
                // cancellations.
                outcomeCode=stopping?"Stopped":"CancelledOrDeadline";acceptProgress=false;
                outcome.Text="Sesión detenida; avance conservado";
                status.Text="Sesión detenida o tiempo de sesión agotado. El trabajo guardado se conserva; vuelve a introducir tu e.firma para continuar.";LastOutcome=outcome.Text+"\n"+status.Text;
            }
            catch(InvalidDataException ex)
            {
                // InvalidDataException messages are shown as they are.
                outcomeCode=ex.GetType().Name;acceptProgress=false;
                outcome.Text="No se completó la descarga";
                status.Text=ex.Message;LastOutcome=outcome.Text+"\n"+status.Text;
            }
            catch(Exception ex)
            {
                outcomeCode=ex.GetType().Name;acceptProgress=false;
                outcome.Text="Descarga con incidencia; requiere revisión";
                status.Text=ControlCfdiFiscal.Services.ImporterFailure.Describe(ex)+" Conserva este trabajo para continuar; los envíos inciertos requieren revisión.";
                LastOutcome=outcome.Text+"\n"+status.Text;
            }
            finally
            {
                // Resets all network state, disposes the credential, catalog use and sources,
                // clears the inventory and re-reads local progress without replacing the status
                // text.
                Trace("NETWORK_END",outcomeCode);acceptProgress=false;pulse.Stop();activity.Text="";lastProgress=null;credential?.Dispose();catalogUse?.Dispose();secret.Dispose();cancellation.Dispose();cancellation=null;busy=false;networkActive=false;consent.IsChecked=false;password.Clear();lastInventory=null;inventoryRows.ItemsSource=null;RefreshLocal(false);
                // Completes networkCompletion and carries out a pending close unless a delivery is
                // still running.
                inventorySummary.Text="El trabajo cambió; pulsa Actualizar inventario local para ver el corte nuevo.";Update();networkCompletion?.TrySetResult();if(closing&&!saveRequested)Close();
            }
        }
        /// <summary>
        /// Non-folio rows just continue the job, reusing the active store if one exists. Folio rows
        /// first save a folio request for the UUID, then continue. An existing 305 blocks folio
        /// preparation.
        /// </summary>
        async Task ContinueSelectedAsync()
        {
            if(inventoryRows.SelectedItem is not ControlCfdiFiscal.Services.SatInventoryItem selected||!selected.CanContinue||busy||locked||consent.IsChecked!=true||!recoverSelected.IsEnabled)return;
            if(!selected.CanPrepareFolio){recoveryContinuation=store.Active!=null;await DownloadAsync();return;}
            if(lastProgress?.HasRejectedRequest305==true){status.Text="La solicitud 305 requiere revisión. Continúa los folios aceptados; no se preparó una consulta nueva por UUID.";Update();return;}
            // busy blocks other actions during preparation; it is released before DownloadAsync,
            // which refuses most calls while busy.
            busy=true;cancellation=new();Update();
            status.Text="Guardando una consulta por folio fiscal para el UUID seleccionado; aún no se envía al SAT.";
            bool prepared=false;
            try
            {
                if(store.Active is null)throw new InvalidOperationException();
                await Task.Run(()=>new ControlCfdiFiscal.Services.GeneralSatInventoryCoordinator(store,job.Id).PrepareFolioRecovery(
                    selected.Uuid,selected.Direction,cancellation.Token),cancellation.Token);
                prepared=true;RefreshLocal(false);status.Text="Consulta por folio guardada. Continuando el trabajo con tu autorización y e.firma.";
            }
            catch(OperationCanceledException)
            {status.Text="Preparación detenida; revisa el trabajo guardado antes de continuar.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or ArgumentException)
            {status.Text="No se preparó la consulta por folio. El inventario pudo cambiar; actualízalo y revisa los ZIP originales.";}
            finally{cancellation.Dispose();cancellation=null;busy=false;Update();}
            // Continues only after the folio request was saved.
            if(prepared){recoveryContinuation=true;await DownloadAsync();}
        }
        /// <summary>
        /// The cause precedence is closing, then locked, then a user stop. stopping disables Stop
        /// and quiets progress handling. All four owned sources are cancelled together, and any of
        /// them may be null.
        /// </summary>
        async Task RequestStopAsync()
        {
            Trace("STOP_REQUEST",closing?"WindowClosing":locked?"SessionLocked":"UserStop");
            stopping=true;
            status.Text="Deteniendo; se conservan folios, XML y archivos confirmados. La sesión termina al cerrar la operación en curso.";
            activity.Text="Detención solicitada; no se iniciarán nuevas consultas.";
            Update();
            await Task.WhenAll(CancelOwnedAsync(cancellation),CancelOwnedAsync(deliveryCancellation),CancelOwnedAsync(localCountCancellation),CancelOwnedAsync(routeCancellation));
        }
        /// <summary>
        /// Tolerates null. A source its owner already disposed is ignored, and so are exceptions
        /// thrown by cancellation callbacks.
        /// </summary>
        static async Task CancelOwnedAsync(CancellationTokenSource? source)
        {
            if(source is null)return;
            try{await source.CancelAsync();}catch(ObjectDisposedException){}catch(AggregateException){}
        }
        /// <summary>
        /// Reads the inventory off the UI thread, then binds its rows and writes a summary with the
        /// UTC cut time and the issue count.
        /// </summary>
        async Task LoadInventoryAsync(CancellationToken token)
        {
            var snapshot=await Task.Run(()=>new ControlCfdiFiscal.Services.GeneralSatInventoryCoordinator(store,job.Id).Read(token),token);
            lastInventory=snapshot;
            inventoryRows.ItemsSource=snapshot.Items;
            inventorySummary.Text=snapshot.Summary+"\nCorte local UTC: "+snapshot.GeneratedUtc.ToString("dd/MM/yyyy HH:mm:ss")+(snapshot.Issues.Count==0?"":"\nIncidencias: "+snapshot.Issues.Count+"; ver resumen acompañante de la entrega.");
        }
        /// <summary>
        /// Uses busy so the read excludes other operations and lets Stop cancel it.
        /// </summary>
        async Task RefreshInventoryAsync()
        {
            if(busy||locked)return;
            busy=true;cancellation=new CancellationTokenSource();Update();
            inventorySummary.Text="Leyendo XML y metadata locales comprobados; no se consulta al SAT.";
            try{await LoadInventoryAsync(cancellation.Token);}
            catch(OperationCanceledException){inventorySummary.Text="Lectura local detenida; el trabajo se conserva.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {inventorySummary.Text="No se pudo completar el inventario local; revisa los paquetes guardados.";}
            finally{cancellation.Dispose();cancellation=null;busy=false;Update();if(closing)Close();}
        }
        /// <summary>
        /// Finds the accepted XML, queries the public status service and appends the attempt even
        /// when it failed, then reloads the inventory. A failed query is recorded as unconfirmed,
        /// not as a state.
        /// </summary>
        async Task CheckSelectedStatusAsync()
        {
            if(busy||locked||inventoryRows.SelectedItem is not ControlCfdiFiscal.Services.SatInventoryItem selected||!selected.HasXml)return;
            busy=true;cancellation=new CancellationTokenSource();Update();
            inventorySummary.Text="Consultando explícitamente el estado de un XML aceptado en el servicio público SAT.";
            try
            {
                var token=cancellation.Token;
                var accepted=await Task.Run(()=>new ControlCfdiFiscal.Services.GeneralSatInventoryCoordinator(store,job.Id).FindAcceptedXml(selected.Uuid,selected.Direction,token),token);
                using var client=new ControlCfdiFiscal.Core.SatQueryClient();
                // Checked after the query so a stop requested during it records nothing.
                var attempt=await client.QueryAsync(accepted,token);token.ThrowIfCancellationRequested();
                new ControlCfdiFiscal.Services.SatStatusObservationStore(store,job.Id).Append(new(
                    selected.Uuid,attempt.AttemptedUtc,attempt.CompletedUtc,"SAT ConsultaCFDI 1.4",attempt.Response,attempt.Failure));
                await LoadInventoryAsync(token);
                LastOutcome=attempt.Response is null
                    ?"Consulta SAT sin estado confirmado: "+attempt.Failure
                    :$"Estado literal consultado: {attempt.Response.State??"desconocido"}; UTC {attempt.CompletedUtc:dd/MM/yyyy HH:mm:ss}";
                status.Text=LastOutcome;
            }
            catch(OperationCanceledException){inventorySummary.Text="Consulta detenida; no se registró un estado nuevo.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or FormatException)
            {inventorySummary.Text="No se confirmó o guardó el estado de este XML; el estado anterior no se adopta como actual.";}
            finally{cancellation.Dispose();cancellation=null;busy=false;Update();if(closing)Close();}
        }

        /// <summary>
        /// When the job is locally finished, the title turns on saved CFDI packages: none saved at
        /// all means zero CFDI, only metadata saved asks for review, otherwise the publication
        /// decides. Other states map to fixed titles.
        /// </summary>
        internal static string OutcomeTitle(ControlCfdiFiscal.Services.GeneralSatWorkflowResult r,ControlCfdiFiscal.Services.OrganizedOutputResult? publication)
        {
            if(r.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.LocallyFinished)
                return !r.Packages.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved&&p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi)
                    ?!r.Packages.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved)
                        ?"SAT informó cero CFDI en las consultas de este trabajo"
                        :"Sólo hay paquetes de metadata; revisa el inventario antes de concluir sobre XML"
                    :publication is null?"Paquetes descargados; entrega local pendiente"
                    :!publication.NeedsReview?"Descarga terminada; XML y Excel guardados":"Descarga terminada; salida con pendientes de revisión";
            return r.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.Waiting&&r.XmlLocallyFinished?"Consultas XML terminadas; metadata aún pendiente o por revisar":r.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.Waiting?!r.Packages.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved&&p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi)?"SAT sigue procesando las consultas":"SAT sigue procesando; hay XML parciales disponibles":r.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.RequiresReview?"El trabajo requiere revisión antes de continuar":r.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.RequiresAccess?"Acceso al SAT pendiente de revisión":r.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.InUse?"Otra operación usa este trabajo":"Hay consultas pendientes; el trabajo se conserva";
        }
        /// <summary>
        /// Describes progress by state. For example, 3 saved CFDI packages and 1 saved metadata
        /// package read "Paquetes XML guardados: 3; paquetes metadata guardados: 1."
        /// </summary>
        internal static string Describe(ControlCfdiFiscal.Services.GeneralSatWorkflowResult r)
        {
            return r.State switch
            {
                ControlCfdiFiscal.Services.GeneralSatWorkflowState.LocallyFinished=>
                    !r.Packages.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved)
                    ?"El SAT informó cero CFDI en las consultas de este trabajo. No hay paquetes ni XML descargados; revisa RFC y periodo."
                    :$"Paquetes XML guardados: {r.Packages.Count(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved && p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi)}; "
                    +$"paquetes metadata guardados: {r.Packages.Count(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved && p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Metadata)}. "
                    +"Revisa la publicación XML y cobertura del inventario; esto no acredita integridad fiscal total.",
                ControlCfdiFiscal.Services.GeneralSatWorkflowState.Waiting=>DescribeWaiting(r),
                ControlCfdiFiscal.Services.GeneralSatWorkflowState.RequiresAccess=>ControlCfdiFiscal.Services.SatAccessDiagnostic.Describe(r.FailureBeforeSend),
                ControlCfdiFiscal.Services.GeneralSatWorkflowState.RequiresReview=>DescribeReview(r),
                ControlCfdiFiscal.Services.GeneralSatWorkflowState.InUse=>"Otro proceso está utilizando el trabajo. Intenta continuar cuando termine.",
                _=>"El trabajo tiene pendientes. Puedes volver a continuar desde esta preparación.",
            };
        }
        /// <summary>
        /// Builds the review text from sections. Because + binds tighter than ?:, the 305 advice is
        /// added only when there are rejections. Code 5004 tracking and 5005/5012 responses each
        /// add lines, and a closing review sentence is always appended.
        /// </summary>
        static string DescribeReview(ControlCfdiFiscal.Services.GeneralSatWorkflowResult r)
        {
            var rejected=r.Requests.Where(p=>p.State==ControlCfdiFiscal.Services.GeneralSatRequestState.Rejected305).ToArray();
            var text=rejected.Length==0?"":string.Join("\n",rejected.Select(p=>$"{p.Direction}: SAT 305 — Certificado inválido; no hay seguimiento recuperable guardado."))
                +"\nRevisa la e.firma y usa Preparar nuevo intento 305 en esta ventana o en la fila seleccionada del lote. Se conserva cada intento anterior. El código no determina una contraseña incorrecta ni la causa exacta.\n";
            string[] noInformationNotices=r.Tracking.Where(p=>
                p.RequestCode=="5004")
                .Select(p=>$"{p.Direction}: SAT no generó paquetes por falta de información para esta consulta (5004).")
                .ToArray();
            if(noInformationNotices.Length>0)
                text+=string.Join("\n",noInformationNotices)
                    +"\nRevisa RFC, periodo y filtros. Se conservan los folios; no se confirma ausencia global de CFDI.\n";
            foreach(var restriction in r.Requests.Where(p=>p.ResponseCode is "5005" or "5012"))
                text+=$"{restriction.Direction} {restriction.Content}: SAT {restriction.ResponseCode} - "+
                    (restriction.ResponseCode=="5005"?"solicitud duplicada o aún activa; no se reenvía automáticamente.\n":"el CFDI solicitado no está disponible por este canal; conserva metadata y acuse, sin nuevo intento automático.\n");
            return text+"Se requiere revisión. Los folios aceptados y los envíos inciertos se conservan sin reenvío automático.";
        }
        /// <summary>
        /// Counts saved CFDI packages and CFDI tracking in Waiting or RetryLater. A null next check
        /// prints empty. The hint depends on whether any XML is saved.
        /// </summary>
        static string DescribeWaiting(ControlCfdiFiscal.Services.GeneralSatWorkflowResult r)
        {
            int xml=r.Packages.Count(p=>p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi&&p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved);
            int pending=r.Tracking.Count(p=>p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi && p.State is ControlCfdiFiscal.Services.GeneralSatTrackingState.Waiting or ControlCfdiFiscal.Services.GeneralSatTrackingState.RetryLater);
            return $"Paquetes XML guardados: {xml}." + $"\nConsultas XML en espera: {pending}." +
                $"\nPróxima consulta: {r.NextCheckUtc?.ToLocalTime():dd/MM/yyyy HH:mm:ss}. El seguimiento continúa mientras esta sesión esté abierta.\n" +
                (xml>0?"Puedes guardar los XML locales con Guardar XML disponibles y generar Excel. El botón detiene y espera el seguimiento antes de publicar. Conserva el mismo trabajo para continuar los pendientes.":"Puedes detener y continuar después desde el mismo trabajo; no necesitas crear otra solicitud.");
        }
        /// <summary>
        /// While waiting, counts down to the next check. For example, 125.3 s gives a ceiling of
        /// 126, shown as 2 min 06 s. Zero or less reports the check time as reached.
        /// </summary>
        internal static string DescribeActivity(ControlCfdiFiscal.Services.GeneralSatWorkflowResult? progress,DateTimeOffset now,bool stopping)
        {
            if(stopping)return "Deteniendo la sesión y conservando el avance…";
            if(progress?.State==ControlCfdiFiscal.Services.GeneralSatWorkflowState.Waiting && progress.NextCheckUtc is { } next)
            {
                double seconds=Math.Ceiling((next-now).TotalSeconds);
                if(seconds>0d)
                    return $"{(progress.XmlLocallyFinished?"Seguimiento de metadata":"Seguimiento de XML")}: espera local; faltan {Math.Floor(seconds/60):0} min {seconds%60:00} s para la próxima consulta. Puedes pulsar Detener.";
                return "Se alcanzó la hora de consulta. Esperando la actualización del seguimiento; puedes pulsar Detener.";
            }
            return "Sesión en curso. Los campos se habilitarán al terminar o detener; no necesitas pulsar Descargar otra vez.";
        }

        /// <summary>
        /// When set, replaces ShowDialog and receives the built dialog, returning whether to
        /// proceed.
        /// </summary>
        internal Func<Window, bool>? PackageRecoveryConfirmation { get; set; }

        void InitializePackageRecovery(Panel panel)
        {
            Named(recoverPackage, "SatLiveRecoverPackage");panel.Children.Add(recoverPackage);
            recoverPackage.Click+=async(_,_)=>await RecoverPackageAsync();
        }
        /// <summary>
        /// Visible only when some package is Unconfirmed; enabling also needs idle, unlocked,
        /// consent and readiness.
        /// </summary>
        void UpdatePackageRecovery(bool localBusy,bool ready)
        {
            bool visible=lastProgress?.Packages.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Unconfirmed)==true;
            recoverPackage.Visibility=visible?Visibility.Visible:Visibility.Collapsed;
            recoverPackage.IsEnabled=visible&&!localBusy&&!locked&&consent.IsChecked==true&&ready;
        }
        /// <summary>
        /// Lists the recoverable packages (none without an active store) and asks for an explicit
        /// confirmation. It then checks licensing, opens the FIEL and tries that one package within
        /// three minutes. Failures before busy is set only reach the outer catch blocks.
        /// </summary>
        async Task RecoverPackageAsync()
        {
            if(!recoverPackage.IsEnabled||busy)return;
            try
            {
                IReadOnlyList<ControlCfdiFiscal.Services.GeneralSatPackageProgress> packages=store.Active is null
                    ?Array.Empty<ControlCfdiFiscal.Services.GeneralSatPackageProgress>()
                    :new ControlCfdiFiscal.Services.GeneralSatPackageCoordinator(store,job.Id,null).RecoverablePackages();
                if(packages.Count==0)
                {
                    status.Text="No hay reintento viable tras conciliar ZIP, recibos y reservas del mismo folio. Conserva la evidencia para revisión; los paquetes guardados siguen disponibles.";
                    return;
                }
                var panel=new StackPanel{Margin=new(16)};
                panel.Children.Add(Text("Se conservan los ZIP comprobados y la reserva incierta. Elige sólo el paquete pendiente del mismo folio.",14));
                var selector=new ComboBox{
                    ItemsSource=packages.Select((p,i)=>$"{p.Direction} — paquete pendiente {i+1}").ToArray(),
                    SelectedIndex=0,
                    MinHeight=28
                };
                panel.Children.Add(selector);
                panel.Children.Add(Text("SAT permite como máximo dos descargas por paquete. La respuesta incierta pudo consumir una. Confirma que conciliaste cualquier intento en otra PC/programa y que queda viable un único reintento. No se crea solicitud ni se garantiza que SAT conserve el paquete.",14));
                var confirm=new CheckBox{Content=new TextBlock{Text="Confirmo la conciliación y autorizo ese único reintento limitado.",TextWrapping=TextWrapping.Wrap},Margin=new(0,8,0,8)};
                panel.Children.Add(confirm);
                var dialog=new Window{
                    Owner=this,Title="Recuperación del mismo paquete",Width=570,
                    SizeToContent=SizeToContent.Height,Content=panel,
                    WindowStartupLocation=WindowStartupLocation.CenterOwner
                };
                var actions=new WrapPanel();panel.Children.Add(actions);
                var accept=new Button{Content="Recuperar paquete",IsEnabled=false,Padding=new(8)};
                actions.Children.Add(accept);
                // Accept is enabled only while the confirmation box is checked.
                confirm.Checked+=(_,_)=>accept.IsEnabled=true;
                confirm.Unchecked+=(_,_)=>accept.IsEnabled=false;
                // Setting DialogResult closes the modal dialog with true; Cancel closes it with
                // false.
                accept.Click+=(_,_)=>dialog.DialogResult=true;
                var cancel=new Button{Content="Cancelar",Padding=new(8),Margin=new(8,0,0,0)};
                actions.Children.Add(cancel);cancel.Click+=(_,_)=>dialog.Close();
                if(!(PackageRecoveryConfirmation?.Invoke(dialog)??dialog.ShowDialog()==true))return;
                if(!ControlCfdiFiscal.Services.LicensingAccess.EnsureWork(this, job.Queries[0].RequesterRfc))return;
                var selected=packages[selector.SelectedIndex];
                string cer=certificate.Text,keyPath=key.Text;
                // The password copy is disposed at the end of the try block; the field and consent
                // are cleared before the attempt.
                using var secret=password.SecurePassword;password.Clear();consent.IsChecked=false;
                // Three-minute limit for this single package attempt.
                busy=true;cancellation=new CancellationTokenSource();cancellation.CancelAfter(TimeSpan.FromMinutes(3));Update();
                try
                {
                    using var credentialUse=localRuntime.AcquireCredentialUse(savedVaultRfc);
                    using var credential=await Task.Run(()=>OpenChosen(cer,keyPath,secret,DateTimeOffset.UtcNow),cancellation.Token);
                    var attempt=await localRuntime.RecoverPackageAsync(store,job.Id,credential,selected.CriteriaHash,selected.PackageId,cancellation.Token);
                    // Success requires a saved entry with the same criteria hash and package ID;
                    // any other result is reported as still unconfirmed.
                    status.Text=attempt.FailureBeforeSend is {} failure
                        ? "La conexión no se inició: "+ControlCfdiFiscal.Services.SatAccessDiagnostic.Describe(failure)
                        : attempt.Progress.Any(p=>p.State==ControlCfdiFiscal.Services.GeneralSatPackageState.Saved&&
                            p.CriteriaHash==selected.CriteriaHash&&p.PackageId==selected.PackageId)
                        ? "Paquete recuperado y comprobado en el mismo trabajo. Los ZIP anteriores se conservaron."
                        : "El paquete sigue sin confirmar. Se conserva el último intento; no se permite otra descarga automática o local de ese paquete.";
                }
                finally
                {
                    // Runs before the outer catch blocks set their status, so busy is released
                    // even when opening the credential fails.
                    cancellation.Dispose();cancellation=null;busy=false;
                    RefreshLocal(false);Update();
                    if(closing)Close();
                }
            }
            catch(OperationCanceledException)
            {status.Text="Recuperación detenida. Se conservan reservas y paquetes; revisa la evidencia antes de continuar.";}
            catch(Exception ex) when(ex is IOException or InvalidDataException or InvalidOperationException or ArgumentException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {status.Text="Recuperación pendiente: "+ControlCfdiFiscal.Services.ImporterFailure.Describe(ex);}
        }
    }
}
