/*
 * Hosts an isolated WebView2 browser inside a WPF content control, limits every navigation, frame,
 * popup and download to the allowed origins, and sorts the main page into access states that the
 * UI and the automation read. InitializeAsync creates the environment in the scratch profile and
 * checks its folder. It then creates the main view, starts a two-second timer that calls
 * RefreshAccessAsync, and navigates to the portal. Browser events feed a bounded diagnostic log
 * that is rewritten to Navegacion-CIEC.json in the output folder. Accepted downloads pass to
 * files.ReceiveAsync, and their tasks are tracked until they finish. Automation sends JSON
 * commands through ExecuteAutomaticAsync, and shutdown disposes the views, waits for the browser
 * to exit and deletes the scratch folder.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ControlCfdiFiscal.Services;

internal sealed partial class CiecBrowserSession
{
    /// <summary>
    /// Page probe that returns Ready, Challenge, Portal and Empty flags. Ready needs a complete
    /// document and no ASP.NET AJAX async postback in progress. Challenge is set by any password
    /// input, or by a visible element whose id or name contains captcha. Portal is set by a visible
    /// results grid, by a query radio together with a year or issued-date field, or by a visible
    /// link outside the result grids whose accent-folded caption is one of the three menu texts.
    /// The get helper returns null when an id occurs zero or several times, so duplicated ids never
    /// count as found. Empty means no interactive elements at all, and the count is capped at 160.
    /// </summary>
    internal const string AccessScript = """
(()=>{
  const visible=e=>!!e&&e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&getComputedStyle(e).visibility!=='collapse';
  const get=id=>{const es=[...document.querySelectorAll('[id]')].filter(e=>e.id===id);return es.length===1?es[0]:null;};
  const n=s=>(s||'').normalize('NFD').replace(/[\u0300-\u036f]/g,'').trim().replace(/\s+/g,' ').toLowerCase();
  const challenge=!!document.querySelector('input[type="password"]')||[...document.querySelectorAll('[id*="aptcha"],input')].some(e=>visible(e)&&/captcha/i.test((e.id||'')+' '+(e.name||'')));
  let busy=false;try{busy=!!window.Sys?.WebForms?.PageRequestManager?.getInstance().get_isInAsyncPostBack();}catch{}
  const count=Math.min(document.querySelectorAll('input:not([type="hidden"]),select,button,a').length,160);
  const query=!!get('ctl00_MainContent_RdoFechas')||!!get('ctl00_MainContent_RdoFolioFiscal');
  const known=visible(get('ctl00_MainContent_GridViewReporte'))||query&&(!!get('DdlAnio')||!!get('ctl00_MainContent_CldFechaInicial2_Calendario_text'));
  const navigation=[...document.querySelectorAll('a')].some(e=>visible(e)&&!e.closest('#ctl00_MainContent_tblResult,#ctl00_MainContent_GridViewReporte')&&['consultar facturas emitidas','consultar facturas recibidas','recuperar descargas de cfdi'].includes(n(e.textContent)));
  return {Ready:document.readyState==='complete'&&!busy,Challenge:challenge,Portal:known||navigation,Empty:count===0};
})()
""";

    /// <summary>
    /// Gives each WebView2 a diagnostic number on first lookup without keeping the view alive after
    /// it is disposed.
    /// </summary>
    private readonly ConditionalWeakTable<WebView2, DiagnosticView> diagnosticViews = new();
    /// <summary>
    /// Both counters start at zero and are incremented before use, so the first view and the first
    /// frame are numbered 1. Frame numbers are shared across all views.
    /// </summary>
    private int diagnosticViewSequence, diagnosticFrameSequence;
    /// <summary>
    /// Changed only through SetAccess, which logs the change and notifies listeners.
    /// </summary>
    private CiecAccessState accessState = CiecAccessState.Starting;
    private DispatcherTimer? accessTimer;
    private bool checkingAccess;
    /// <summary>
    /// Holds at most the last 160 events; RecordNavigation drops the oldest one before adding, and
    /// serializes the whole list each time.
    /// </summary>
    private readonly List<CiecNavigationEvent> navigationEvents = new();
    private bool profileVerified;
    private readonly Window owner;
    private readonly ContentControl host;
    private readonly CiecFiles files;
    private readonly Action<string> status;
    /// <summary>
    /// Linked into inspection, automation and reception tokens so that one cancellation stops all
    /// of them; FinishLateInitializationAsync disposes it.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Owns the profile folder and the downloads folder, which are deleted during deferred cleanup.
    /// </summary>
    private readonly CiecScratch scratch = new();
    private readonly List<WebView2> views = new();
    private readonly List<Window> popups = new();
    /// <summary>
    /// Downloads stay in this list while in progress, while interrupted but resumable, and while a
    /// completed file is still being received.
    /// </summary>
    private readonly List<Download> downloads = new();
    /// <summary>
    /// Tasks for reception and interruption notes; CanRetryPublic, CanInspectCalendar and
    /// DownloadAutomaticAsync all require this set to be empty.
    /// </summary>
    private readonly HashSet<Task> processing = new();
    /// <summary>
    /// Process id of the bound browser; BrowserProcessExited ignores exits of any other process.
    /// </summary>
    private uint? browserProcessId;
    private bool controllersDisposed;
    private Task<bool>? deferredCleanup;
    /// <summary>
    /// Completed when the bound browser process exits; BindBrowser replaces it whenever a new
    /// process id is bound.
    /// </summary>
    private TaskCompletionSource exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// A random profile name per session, so no two sessions share the browser profile state inside
    /// the scratch folder.
    /// </summary>
    private readonly string profile = "CIEC" + Guid.NewGuid().ToString("N");
    private CoreWebView2Environment? environment;
    private Task? initialization;
    private Task<bool>? stopping;
    /// <summary>
    /// While set, navigations are cancelled, handlers return early and status and AccessChanged
    /// messages are suppressed.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Set by RunAutomaticAsync and left set afterwards; it keeps SetAccess from overwriting the
    /// flow's status text until RetryPublicAsync clears it.
    /// </summary>
    private bool keepFlowStatus;
    /// <summary>
    /// Set by CancelDownloads and cleared by ResumeDownloads or a new automatic run; while it is
    /// set, DownloadStarting cancels every new download.
    /// </summary>
    private bool downloadReceptionPaused;
    /// <summary>
    /// Id of the latest main-view navigation. NavigationCompleted events for any other id are
    /// ignored for access decisions.
    /// </summary>
    private ulong currentNavigation;
    /// <summary>
    /// Set to currentNavigation when an allowed download starts from the main view, and reset at
    /// each new main navigation.
    /// </summary>
    private ulong attachmentNavigation;
    /// <summary>
    /// Last main navigation that ended as Unknown or OperationCanceled without an HTTP error;
    /// RegisterAttachment uses it when the download event arrives after the completion.
    /// </summary>
    private ulong cancelledNavigation;
    /// <summary>
    /// Set only by a calendar inspection whose snapshot matches the native contract;
    /// CanReviewCalendarDates also requires the same navigation and an age below five minutes.
    /// </summary>
    private CiecCalendarReviewContract? calendarReviewContract;
    private bool calendarInspectionRunning;
    /// <summary>
    /// True from a non-cancelled main NavigationStarting until that navigation completes; it blocks
    /// automation and calendar inspection.
    /// </summary>
    private bool automaticNavigationBusy;
    /// <summary>
    /// Registered by DownloadAutomaticAsync before the click. The next accepted download takes it
    /// over, and any rejection resolves it with false.
    /// </summary>
    private TaskCompletionSource<bool>? expectedAutomaticReceipt;
    internal TimeSpan CalendarReviewWaitLimit { get; set; } = TimeSpan.FromSeconds(45);

    internal event Action? AccessChanged;

    /// <summary>
    /// GetValue runs the factory only for an unseen view, so a view keeps its first number for the
    /// whole session.
    /// </summary>
    private int DiagnosticViewId(WebView2 view) => diagnosticViews.GetValue(view, _ => new((diagnosticViewSequence += 1))).Id;

    /// <summary>
    /// Popup windows, and views that are no longer the host content, are logged as Popup.
    /// </summary>
    private string DiagnosticContext(WebView2 view) => ReferenceEquals(host.Content, view) ? "Main" : "Popup";

    internal CiecBrowserSession(Window owner, ContentControl host, CiecFiles files, Action<string> status)
    {
        this.owner = owner;
        this.host = host;
        this.files = files;
        this.status = status;
    }

    internal CiecAccessState AccessState => accessState;

    /// <summary>
    /// Automation needs a recognized CFDI screen and no calendar inspection or main navigation in
    /// progress.
    /// </summary>
    internal bool CanAutomate => !closing && !calendarInspectionRunning && !automaticNavigationBusy && accessState == CiecAccessState.PortalReady;

    /// <summary>
    /// A retry is refused while anything could still depend on the current page: a flow, an active
    /// download, pending reception work or a calendar inspection. It is also refused when the page
    /// is already recognized or the main view has no core yet.
    /// </summary>
    internal bool CanRetryPublic => !closing && !calendarInspectionRunning && !AutomationRunning && ActiveDownloads == 0 && processing.Count == 0 && host.Content is WebView2 { CoreWebView2: not null } && accessState != CiecAccessState.PortalReady;

    private static string? DiagnosticSourceKind(string? uri) => uri is null ? null : uri.Length == 0 ? "Empty" : uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase) ? "AboutBlank" : uri.Equals("about:srcdoc", StringComparison.OrdinalIgnoreCase) ? "AboutSrcdoc" : !Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ? "Unknown" : parsed.Scheme switch { "https" => "Https", "http" => "Http", "javascript" => "JavaScript", "about" => "About", "data" => "Data", "file" => "File", _ => "Other" };

    /// <summary>
    /// Appends one diagnostic event and rewrites the JSON log. From a URI only the host kept by
    /// CiecOrigins.HostOnly is stored, and the state recorded is the access state at the moment of
    /// the call. I/O, permission and argument errors are swallowed so that logging never interrupts
    /// a browser event handler.
    /// </summary>
    private void RecordNavigation(string name, string? uri = null, int? http = null, string? error = null, bool? cancelled = null, ulong? navigationId = null, string? context = null, int? viewId = null, int? frameId = null, bool? redirected = null, bool? success = null)
    {
        if (name == "ProfileVerified") profileVerified = true;
        if (navigationEvents.Count == 160) navigationEvents.RemoveAt(0);
        navigationEvents.Add(new(DateTimeOffset.UtcNow, name, uri is null ? null : CiecOrigins.HostOnly(uri), http, error, cancelled, accessState.ToString(), navigationId, context, viewId, frameId, redirected, success, DiagnosticSourceKind(uri)));
        try { File.WriteAllText(SubmissionStoragePath.Check(Path.Combine(files.Output, "Navegacion-CIEC.json")), JsonSerializer.Serialize(new { CiecBuildIdentity.Version, PortalHost = CiecOrigins.HostOnly("https://portalcfdi.facturaelectronica.sat.gob.mx/"), ProfileVerified = profileVerified, Events = navigationEvents }, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// Logs automation issues only when both values have the expected shape. For example,
    /// ("Select", "selection-changed") is logged as Automatic:Select. A null value, a digit in the
    /// operation or an uppercase code is ignored silently.
    /// </summary>
    internal void RecordAutomaticIssue(string operation, string code)
    {
        if (operation is null || code is null || !Regex.IsMatch(operation, "^[A-Za-z]{1,16}$") || !Regex.IsMatch(code, "^[a-z][a-z-]{0,39}$")) return;
        RecordNavigation("Automatic:" + operation, error: code);
    }

    /// <summary>
    /// Only the exception type name and HRESULT are logged, never its message.
    /// </summary>
    internal void RecordStartupFailure(Exception error) => RecordNavigation("StartupFailure", error: error.GetType().Name + " HRESULT=" + error.HResult);

    /// <summary>
    /// The last arm covers every state not listed, which is shown as a closed session.
    /// </summary>
    private string AccessMessage() => accessState switch
    {
        CiecAccessState.Starting => "Preparando el navegador propio para esta tarea.",
        CiecAccessState.Loading => "Cargando el portal. Espera a que aparezca la página; si queda en blanco, usa Reintentar carga del portal.",
        CiecAccessState.AccessRequired => "Página de acceso disponible. Introduce tú RFC, contraseña y CAPTCHA en el portal. La descarga se habilitará al reconocer la pantalla de CFDI.",
        CiecAccessState.PortalReady => "Pantalla CFDI reconocida. Puedes pulsar Descargar automáticamente / continuar para esta tarea.",
        CiecAccessState.EmptyPage => "La carga terminó con una página sin controles. Usa Reintentar carga del portal; se conservarán la tarea, solicitudes y XML.",
        CiecAccessState.UnknownPage => "La pantalla actual no presenta acceso ni controles CFDI reconocibles. Usa Comprobar estructura o Reintentar carga del portal; se conserva la tarea.",
        CiecAccessState.Blocked => "Se bloqueó una navegación fuera de los orígenes permitidos. Revisa Navegacion-CIEC.json o usa Reintentar carga del portal.",
        CiecAccessState.LoadFailed => "La página no terminó de cargar correctamente. Revisa el error de navegador/HTTP en Navegacion-CIEC.json y usa Reintentar carga del portal.",
        CiecAccessState.BrowserFailed => "El proceso del navegador se interrumpió. Reintenta la carga; si no responde, puedes cerrar esta sesión y abrirla para la misma tarea.",
        _ => "La sesión está cerrada; la tarea y los archivos se conservan.",
    };

    /// <summary>
    /// The state is always assigned, but logging, AccessChanged and the status message happen only
    /// on an actual change. A currentNavigation of 0 means no main navigation has started yet, so
    /// it is logged as null.
    /// </summary>
    private void SetAccess(CiecAccessState state, bool notify = true)
    {
        var changed = accessState != state;
        accessState = state;
        if (changed)
        {
            // Logged after the assignment, so the event carries the new state.
            RecordNavigation("AccessState", navigationId: currentNavigation == 0 ? null : currentNavigation, context: "Main");
            if (!closing) AccessChanged?.Invoke();
            if (notify && !closing && !AutomationRunning && !keepFlowStatus) status(AccessMessage());
        }
    }

    private void StartAccessTimer()
    {
        // Ticks every two seconds at Background priority on the owner's dispatcher, so
        // RefreshAccessAsync runs on the UI thread.
        accessTimer = new(TimeSpan.FromSeconds(2), DispatcherPriority.Background, async (_, _) => await RefreshAccessAsync(), owner.Dispatcher);
        accessTimer.Start();
    }

    /// <summary>
    /// Reloads the portal in the main view. It throws CiecAutoPause when CanRetryPublic is false,
    /// and it returns before the navigation happens; the NavigationStarting handler then records
    /// the new navigation id.
    /// </summary>
    internal Task RetryPublicAsync()
    {
        if (!CanRetryPublic) throw new CiecAutoPause("Espera a que termine el flujo o la recepción antes de reintentar la carga pública.");
        // The cast holds because CanRetryPublic already required the host content to be a WebView2
        // with a core.
        var core = ((WebView2)host.Content).CoreWebView2;
        // Clearing the flag lets the Loading message below reach the status line.
        keepFlowStatus = false;
        SetAccess(CiecAccessState.Loading);
        RecordNavigation("ManualPublicRetry", "https://portalcfdi.facturaelectronica.sat.gob.mx/");
        core.Navigate("https://portalcfdi.facturaelectronica.sat.gob.mx/");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a read-only script on the main page and saves a sanitized description of its controls
    /// and tables under the given stage name. It must run on the UI thread. It throws when the page
    /// is outside the allowed origins or changes while the script runs.
    /// </summary>
    internal async Task<string> InspectStructureAsync(string stage, CancellationToken token)
    {
        if (closing || !owner.Dispatcher.CheckAccess() || host.Content is not WebView2 { CoreWebView2: { } core }) throw new InvalidOperationException("Espera a que la ventana principal del portal esté disponible.");
        if (!Allows(core.Source)) throw new InvalidOperationException("La pantalla actual no pertenece a los orígenes SAT permitidos.");
        // Source captured before the script, so a navigation that happens meanwhile can be
        // detected afterwards.
        var before = core.Source;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token);
        // The script reports ids, names and captions only when they match known portal ids or the
        // ctl00_MainContent_ pattern. It drops values that look like credentials, tokens, view
        // state, GUIDs or taxpayer codes. Password, hidden and file inputs are skipped. Option
        // labels are kept only for date and status selects, and only when they are known words,
        // numbers up to 59 or years 2000 to 2100. Data rows of the two result tables lose captions
        // and names. Counts are capped: 160 controls, 64 options, 10 tables, 501 rows.
        const string script = """
(() => {
  const captions = new Set(['consultar facturas emitidas','consultar facturas recibidas','recuperar descargas de cfdi','consulta cfdi','inicio','buscar','consultar','descargar','recuperar','siguiente','anterior','primera','ultima','seleccionar','seleccionar todos','solicitar descarga','descargar xml','emitidos','recibidos','cancelar','xml','metadata','uuid','folio fiscal','folio solicitud','fecha de solicitud','estado','estatus','tipo','fecha de emision','fecha','resultado','accion','acciones','total','paquetes','descargar paquete','folio de descarga','rfc contribuyente','tipo descarga','cantidad de documentos','fecha de la solicitud de descarga']);
  const choices = new Set(['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre','todos','todas','todo','todos los dias','seleccionar','seleccione','--','vigente','vigentes','cancelado','cancelados','no aplica']);
  const observedIds = new Set(["BtnDescarga", "DdlAnio", "ListaFolios", "btnAlertDCCerrar", "ctl00_MainContent_BtnBusqueda", "ctl00_MainContent_BtnCancelar", "ctl00_MainContent_BtnDescargar", "ctl00_MainContent_BtnDescargarRi", "ctl00_MainContent_BtnImprimir", "ctl00_MainContent_BtnMetadata", "ctl00_MainContent_CldFechaFinal2_BtnFecha2", "ctl00_MainContent_CldFechaFinal2_Calendario_text", "ctl00_MainContent_CldFechaFinal2_DdlHora", "ctl00_MainContent_CldFechaFinal2_DdlMinuto", "ctl00_MainContent_CldFechaFinal2_DdlSegundo", "ctl00_MainContent_CldFechaInicial2_BtnFecha2", "ctl00_MainContent_CldFechaInicial2_Calendario_text", "ctl00_MainContent_CldFechaInicial2_DdlHora", "ctl00_MainContent_CldFechaInicial2_DdlMinuto", "ctl00_MainContent_CldFechaInicial2_DdlSegundo", "ctl00_MainContent_CldFecha_DdlDia", "ctl00_MainContent_CldFecha_DdlHora", "ctl00_MainContent_CldFecha_DdlHoraFin", "ctl00_MainContent_CldFecha_DdlMes", "ctl00_MainContent_CldFecha_DdlMinuto", "ctl00_MainContent_CldFecha_DdlMinutoFin", "ctl00_MainContent_CldFecha_DdlSegundo", "ctl00_MainContent_CldFecha_DdlSegundoFin", "ctl00_MainContent_DdlEstadoComprobante", "ctl00_MainContent_GridViewReporte", "ctl00_MainContent_RdoFechas", "ctl00_MainContent_RdoFolioFiscal", "ctl00_MainContent_TxtRfcReceptor", "ctl00_MainContent_TxtRfcTercero", "ctl00_MainContent_TxtUUID", "ctl00_MainContent_btnCancelarModal", "ctl00_MainContent_tblResult", "ddlCancelado", "ddlComplementos", "ddlVigente", "integrar", "menuDesplegable", "seleccionador", "snd-modal-close", "textAddenda", "toggle1", "toggle2"]);
  const normal = s => s.normalize('NFD').replace(/[\u0300-\u036f]/g,'').trim().replace(/\s+/g,' ').toLowerCase();
  const technical = s => !!s&&(observedIds.has(s)||/^ctl00[_$]MainContent[_$][A-Za-z][A-Za-z0-9_$]{0,95}$/.test(s));
  const safe = s => !s || !technical(s) || !/^[A-Za-z_][A-Za-z0-9_.:$-]{0,119}$/.test(s) || /password|passwd|token|viewstate|csrf|session|captcha|contrasena|credential|[a-f0-9]{32}|[a-f0-9]{8}-[a-f0-9]{4}-/i.test(s) || /[A-Z&]{3,4}[0-9]{6}[A-Z0-9]{3}/i.test(s) ? null : s;
  const option = s => { const n=normal(s); if(choices.has(n))return n; if(/^[0-9]{1,4}$/.test(n)){const v=Number(n);if(v<=59||(v>=2000&&v<=2100))return n;}return null; };
  const dateOwner = e => e.closest('[id^="ctl00_MainContent_CldFecha"]');
  const dateScope = e => !!dateOwner(e)||e.id==='DdlAnio'||/^(ctl00_MainContent_CldFecha)/.test(e.id||'')||/^(ctl00\$MainContent\$CldFecha)/.test(e.getAttribute('name')||'');
  const publicChoice = e => dateScope(e)||['ctl00_MainContent_DdlEstadoComprobante','ddlComplementos','ddlVigente','ddlCancelado'].includes(e.id);
  const tableOf = e => e.closest('table');
  const fiscalRow = e => {const t=tableOf(e),r=e.closest('tr');return t&&['ctl00_MainContent_tblResult','ctl00_MainContent_GridViewReporte'].includes(t.id)&&r&&r.rowIndex>0;};
  const caption = e => {if(fiscalRow(e))return null;const v=normal(e.textContent||'');if(e.tagName==='A'&&['consultar facturas emitidas','consultar facturas recibidas','recuperar descargas de cfdi','consulta cfdi','inicio'].includes(v))return v;if(!dateOwner(e)&&!technical(e.id))return null;return captions.has(v)?v:(dateOwner(e)&&/^(?:[1-9]|[12][0-9]|3[01])$/.test(v)?v:null);};
  const visible = e => e.getClientRects().length>0;
  const controls=[...document.querySelectorAll('input,select,button,textarea,a,#BtnDescarga,#ctl00_MainContent_CldFechaInicial2_BtnFecha2,#ctl00_MainContent_CldFechaFinal2_BtnFecha2')];
  const challenge=controls.some(e=>e.type==='password'||/captcha/i.test((e.id||'')+' '+(e.name||'')))||!!document.querySelector('[id*="Captcha"],[id*="captcha"]');
  const elements=controls.filter(e=>!['password','hidden','file'].includes((e.type||'').toLowerCase())).slice(0,160).map(e=>{
    const tag=e.tagName.toLowerCase(),t=tableOf(e),r=e.closest('tr'),c=e.closest('td,th'),isSelect=tag==='select'&&publicChoice(e);
    const total=isSelect?e.options.length:null,labels=isSelect?[...e.options].slice(0,64).map(o=>option(o.textContent||'')).filter(x=>x!==null):null;
    const hint=dateScope(e)?normal(e.getAttribute('placeholder')||''):'';
    return {Tag:tag,Id:safe(e.id),Name:fiscalRow(e)||e.id==='BtnDescarga'?null:safe(e.getAttribute('name')),Type:((e.getAttribute('type')||'').toLowerCase().match(/^(text|date|month|number|checkbox|radio|button|submit|reset|email|search|image)$/)||[''])[0],Visible:visible(e),Disabled:!!e.disabled,Caption:['button','a'].includes(tag)?caption(e):null,
      OptionLabels:labels,OptionCount:total,OptionsFiltered:isSelect?(total>64||labels.length!==total):null,FormatHint:['dd/mm/aaaa','dd/mm/yyyy','aaaa-mm-dd','yyyy-mm-dd'].includes(hint)?hint:null,
      ReadOnly:tag==='input'||tag==='textarea'?!!e.readOnly:null,Checked:['checkbox','radio'].includes((e.type||'').toLowerCase())?!!e.checked:null,TableId:t?safe(t.id):null,RowIndex:r&&r.rowIndex>=0?Math.min(r.rowIndex,501):null,ColumnIndex:c&&c.cellIndex>=0?Math.min(c.cellIndex,30):null,DateOwnerId:dateOwner(e)?safe(dateOwner(e).id):null};
  });
  const tables=[...document.querySelectorAll('table')];
  const file=location.pathname.split('/').pop()||'';
  const pages=new Set(['ConsultaEmisor.aspx','ConsultaReceptor.aspx','RecuperarDescargas.aspx','RecuperaCfdi.aspx','Default.aspx','Inicio.aspx']);
  const page=pages.has(file)?file:null;
  const path=page&&location.pathname==='/'+page?'/'+page:null;
  return {Schema:2,HasAccessChallenge:challenge,Frames:Math.min(document.querySelectorAll('iframe,frame').length,20),Truncated:controls.length>160||tables.length>10,PageFileName:page,PagePath:path,Elements:elements,Tables:tables.slice(0,10).map(t=>({Id:safe(t.id),Visible:visible(t),Rows:Math.min(t.rows.length,501),RowsCapped:t.rows.length>501,Headers:[...t.querySelectorAll('th')].slice(0,24).map(caption).filter(Boolean)}))};
})()
""";
        // The eight-second timeout and the cancellation only stop waiting; the script itself
        // already runs in the page.
        var value = await core.ExecuteScriptAsync(script).WaitAsync(TimeSpan.FromSeconds(8), linked.Token);
        // A changed source means the snapshot may belong to the previous page, so it is discarded.
        if (closing || before != core.Source) throw new InvalidOperationException("La pantalla cambió; vuelve a comprobarla cuando termine de cargar.");
        return CiecPortalStructure.Save(files.Output, core.Source, stage, CiecPortalStructure.Parse(value));
    }

    /// <summary>
    /// The task is stored so that FinishLateInitializationAsync can wait for initialization before
    /// tearing the session down.
    /// </summary>
    internal Task StartAsync() => initialization = InitializeAsync();

    private async Task InitializeAsync()
    {
        // Ambient environment overrides stay a hostile boundary. The scratch
        // profile is the complete user data contract; never silently ignore an unexpected path.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER"))) throw new CiecIsolationException();
        // A null browser folder selects the installed runtime; user data goes only to the scratch
        // profile.
        environment = await CoreWebView2Environment.CreateAsync(null, scratch.ProfilePath);
        // Compares full paths case-insensitively after trimming trailing separators. For example,
        // "C:\P\" matches "c:\p", while any other folder chosen by the runtime ends the session.
        if (!Path.GetFullPath(environment.UserDataFolder).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(scratch.ProfilePath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            // Cleared so that later cleanup does not wait for a browser from a rejected
            // environment.
            environment = null;
            throw new CiecIsolationException();
        }
        // Exits of earlier bound processes are ignored. If the session is closing and the
        // controllers are already disposed, cleanup is scheduled once on the dispatcher through
        // the ??= on deferredCleanup. A dispatcher that no longer accepts work is tolerated.
        environment.BrowserProcessExited += (_, e) =>
        {
            if (browserProcessId != e.BrowserProcessId) return;
            exited.TrySetResult();
            if (closing && controllersDisposed && !owner.Dispatcher.HasShutdownStarted)
                try { owner.Dispatcher.BeginInvoke(() => deferredCleanup ??= FinishDeferredCleanupAsync()); } catch (InvalidOperationException) { }
        };
        // Also sets profileVerified, which every later log write includes.
        RecordNavigation("ProfileVerified");
        // Closing may have started during the await, and then no view is created.
        if (closing) return;
        var view = new WebView2();
        views.Add(view);
        // Set before initialization so that the view's first events already count it as the main
        // view.
        host.Content = view;
        await InitializeViewAsync(view);
        StartAccessTimer();
        // Closing started while the view was initializing, so the view is discarded and the portal
        // is not loaded.
        if (closing)
        {
            view.Dispose();
            views.Remove(view);
            host.Content = null;
            return;
        }
        // The NavigationStarting handler records this as currentNavigation and sets the Loading
        // state.
        view.CoreWebView2.Navigate("https://portalcfdi.facturaelectronica.sat.gob.mx/");
        if (accessState is CiecAccessState.Starting or CiecAccessState.Loading) status(AccessMessage());
    }

    /// <summary>
    /// Shared by the main view and popups: they all use the same environment, the session profile
    /// in InPrivate mode, the same restrictive settings and the same event handlers.
    /// </summary>
    private async Task InitializeViewAsync(WebView2 view)
    {
        var options = environment!.CreateCoreWebView2ControllerOptions();
        options.ProfileName = profile;
        options.IsInPrivateModeEnabled = true;
        await view.EnsureCoreWebView2Async(environment, options);
        var core = view.CoreWebView2;
        // Popups in the same browser process leave the binding and the exit signal unchanged.
        BindBrowser(core.BrowserProcessId);
        core.Profile.IsPasswordAutosaveEnabled = false;
        core.Profile.IsGeneralAutofillEnabled = false;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // For the main view, each start records its id, forgets any earlier attachment and sets
        // Loading. A disallowed target is cancelled, and on the main view the state then becomes
        // Blocked. Closing cancels everything. automaticNavigationBusy follows only the main view
        // and is true only when the navigation goes ahead.
        core.NavigationStarting += (_, e) => { if (closing) { e.Cancel = true; return; } var main = ReferenceEquals(host.Content, view); if (main) { currentNavigation = e.NavigationId; attachmentNavigation = 0; SetAccess(CiecAccessState.Loading); } if (closing || !Allows(e.Uri)) { e.Cancel = true; Blocked(e.Uri); if (main) SetAccess(CiecAccessState.Blocked); } RecordNavigation("NavigationStarting", e.Uri, navigationId: e.NavigationId, context: DiagnosticContext(view), viewId: DiagnosticViewId(view), redirected: e.IsRedirected, cancelled: e.Cancel); if (main) automaticNavigationBusy = !e.Cancel; };
        // Frame navigations that the core reports itself follow the same origin rule and are
        // logged with an aggregate context.
        core.FrameNavigationStarting += (_, e) => { if (closing || !Allows(e.Uri)) { e.Cancel = true; Blocked(e.Uri); } RecordNavigation("FrameNavigationStarting", e.Uri, navigationId: e.NavigationId, context: DiagnosticContext(view) + "FrameAggregate", viewId: DiagnosticViewId(view), redirected: e.IsRedirected, cancelled: e.Cancel); };
        // Each new frame gets its own handlers, and AttachFrame repeats this for nested frames.
        core.FrameCreated += (_, e) => AttachFrame(e.Frame, DiagnosticViewId(view));
        core.DOMContentLoaded += (_, e) => RecordNavigation("DOMContentLoaded", navigationId: e.NavigationId, context: DiagnosticContext(view), viewId: DiagnosticViewId(view));
        core.NewWindowRequested += NewWindow;
        core.DownloadStarting += DownloadStarting;
        // Script dialogs go to the automation portal only while a run exists; otherwise the
        // null-conditional call does nothing and the default handling applies.
        core.ScriptDialogOpening += (_, e) => AutomaticPortal?.OnScriptDialog(e);
        // Only multiple automatic downloads from an allowed origin are granted, every other
        // permission is denied, and no decision is stored in the profile.
        core.PermissionRequested += (_, e) => { e.State = !closing && Allows(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.MultipleAutomaticDownloads ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny; e.SavesInProfile = false; e.Handled = true; };
        // External protocol launches are always cancelled.
        core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        // Any certificate error cancels the request and is logged.
        core.ServerCertificateErrorDetected += (_, e) => { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; RecordNavigation("CertificateError", e.RequestUri, error: e.ErrorStatus.ToString(), cancelled: true); };
        // A failure of the main view's process switches the state to BrowserFailed; failures in
        // popups are only logged.
        core.ProcessFailed += (_, e) => { if (closing) return; RecordNavigation("ProcessFailed", SafeBrowserSource(view), error: e.ProcessFailedKind.ToString()); if (ReferenceEquals(host.Content, view)) SetAccess(CiecAccessState.BrowserFailed); };
        // Completion is handled in CompletedNavigation, which filters on the main view and the
        // current navigation id.
        core.NavigationCompleted += (_, e) => CompletedNavigation(view, e);
    }

    /// <summary>
    /// Numbers the frame and logs its lifetime. Frame navigations obey the same origin rule as the
    /// main view, and nested frames keep the parent's view number.
    /// </summary>
    private void AttachFrame(CoreWebView2Frame frame, int viewId)
    {
        var frameId = ++diagnosticFrameSequence;
        RecordNavigation("FrameCreated", context: "Frame", viewId: viewId, frameId: frameId);
        frame.NavigationStarting += (_, e) => { if (closing || !Allows(e.Uri)) { e.Cancel = true; Blocked(e.Uri); } RecordNavigation("FrameStarting", e.Uri, navigationId: e.NavigationId, context: "Frame", viewId: viewId, frameId: frameId, redirected: e.IsRedirected, cancelled: e.Cancel); };
        frame.NavigationCompleted += (_, e) => RecordNavigation("FrameCompleted", http: e.HttpStatusCode, error: e.WebErrorStatus.ToString(), navigationId: e.NavigationId, context: "Frame", viewId: viewId, frameId: frameId, success: e.IsSuccess);
        frame.DOMContentLoaded += (_, e) => RecordNavigation("FrameDOMContentLoaded", navigationId: e.NavigationId, context: "Frame", viewId: viewId, frameId: frameId);
        frame.Destroyed += (_, _) => RecordNavigation("FrameDestroyed", context: "Frame", viewId: viewId, frameId: frameId);
        frame.FrameCreated += (_, e) => AttachFrame(e.Frame, viewId);
    }

    /// <summary>
    /// The status shows only the host, never the full URL.
    /// </summary>
    private void Blocked(string uri) { if (!closing) status("Navegación bloqueada a: " + CiecOrigins.HostOnly(uri) + ". Solo se permiten los dos orígenes SAT verificados; no se registra la URL."); }

    /// <summary>
    /// Opens allowed popups as owned WPF windows in the same environment and profile. The deferral
    /// keeps WebView2 waiting until NewWindow is set. Because Handled is true, a refused request
    /// opens no window at all.
    /// </summary>
    private async void NewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        using var deferral = e.GetDeferral();
        e.Handled = true;
        // The logged cancelled flag matches the refusal decided on the next line.
        RecordNavigation("NewWindowRequested", e.Uri, cancelled: closing || !Allows(e.Uri), context: "PopupRequest");
        if (closing || !Allows(e.Uri)) { Blocked(e.Uri); return; }
        WebView2? view = null;
        Window? popup = null;
        try
        {
            view = new WebView2();
            views.Add(view);
            popup = new() { Owner = owner, Title = "SAT · CIEC · ventana de la misma sesión", Width = 900, Height = 680, Content = view, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            popups.Add(popup);
            // The Closed handler disposes the view and removes both the view and the window from
            // the session lists, so closing a popup needs no further cleanup.
            var popupView = view;
            // Recommended disposer: the popup outlives the operation's using block.
            popup.Closed += (_, _) => { popupView.Dispose(); views.Remove(popupView); popups.Remove(popup); };
            popup.Show();
            await InitializeViewAsync(view);
            // Closing the popup runs its Closed handler; NewWindow stays unset, so the request
            // opens nothing.
            if (closing) { popup.Close(); return; }
            // The requested page loads into this core instead of a default window.
            e.NewWindow = view.CoreWebView2;
        }
        catch (Exception ex) when (BrowserFailure(ex))
        {
            // Failures in window creation or initialization close what was created; no external
            // browser is started.
            popup?.Close();
            view?.Dispose();
            status("No se pudo abrir la ventana SAT dentro de la misma sesión. No se abrió un navegador externo ni se copiaron credenciales.");
        }
    }

    /// <summary>
    /// Decides each download synchronously while the deferral is held, and hides the default
    /// download UI. Accepted downloads get a random name in the scratch downloads folder and
    /// receive state and byte handlers. Every rejection resolves a waiting automatic receipt with
    /// false.
    /// </summary>
    private void DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        using var _ = e.GetDeferral();
        e.Handled = true;
        var operation = e.DownloadOperation;
        // Registered before the rejection checks, so even a rejected download marks the main
        // navigation as an attachment.
        if (Allows(operation.Uri)) RegisterAttachment(sender);
        if (closing || downloadReceptionPaused || !Allows(operation.Uri))
        {
            e.Cancel = true;
            expectedAutomaticReceipt?.TrySetResult(false);
            expectedAutomaticReceipt = null;
            if (downloadReceptionPaused) status("Recepción detenida; una descarga tardía no se importó. Pulsa Descargar automáticamente / continuar o Reanudar interrumpidas para continuar.");
            else Blocked(operation.Uri);
            return;
        }
        // Four downloads already count as active, including completed ones still being received,
        // so this one is rejected and noted as an interruption.
        if (ActiveDownloads >= 4) { e.Cancel = true; status("Hay cuatro descargas o recepciones activas; espera a que terminen antes de descargar más archivos."); TrackFailure(); return; }
        try
        {
            // The extension comes from the suggested file name, otherwise from the MIME type. For
            // example, "a.bin" with text/xml becomes ".xml", and "a.pdf" with application/pdf
            // becomes "" and is rejected.
            var extension = Path.GetExtension(e.ResultFilePath).ToLowerInvariant();
            if (extension is not ".xml" and not ".zip" and not ".txt") extension = operation.MimeType.ToLowerInvariant() switch
            {
                "application/zip" or "application/x-zip-compressed" => ".zip",
                "application/xml" or "text/xml" => ".xml",
                "text/plain" => ".txt",
                _ => "",
            };
            // CiecFiles.MaxDownloadBytes is 10,485,760 bytes. An unknown total size (null) passes
            // this check and is limited instead by the byte-count handler.
            if (extension.Length == 0 || operation.TotalBytesToReceive is > CiecFiles.MaxDownloadBytes) { e.Cancel = true; status("Descarga rechazada: solo XML, ZIP o metadata TXT de hasta 10 MB."); TrackFailure(); return; }
            // The random name means no suggested name is ever used for the local path.
            var path = SubmissionStoragePath.Check(Path.Combine(scratch.DownloadsPath, Guid.NewGuid().ToString("N") + extension));
            // The destination is unique; never treat its theoretical absence as proof of no race.
            if (File.Exists(path)) throw new IOException();
            e.ResultFilePath = path;
            // The receipt moves into this download and is cleared from the field, so a later
            // download cannot complete the same receipt.
            var download = new Download { Operation = operation, Path = path, Kind = extension, AutomatedReceipt = expectedAutomaticReceipt };
            expectedAutomaticReceipt = null;
            downloads.Add(download);
            // Handlers are kept on the record so that Detach can unsubscribe exactly these
            // delegates.
            download.StateHandler = (_, _) => StateChanged(download);
            download.BytesHandler = (_, _) =>
            {
                // Cancelling turns the download into Interrupted, and StateChanged then deletes
                // any partial file that cannot be resumed.
                if (operation.BytesReceived > CiecFiles.MaxDownloadBytes) { operation.Cancel(); status("Descarga detenida por el límite local de 10 MB."); return; }
                if (!closing) status($"Descarga SAT en curso: {operation.BytesReceived:N0} bytes. Puedes detenerla; los archivos completos se validan antes de importar.");
            };
            operation.StateChanged += download.StateHandler;
            operation.BytesReceivedChanged += download.BytesHandler;
            // Called once directly, in case the operation reached a final state before the
            // handlers were attached.
            StateChanged(download);
        }
        catch (Exception ex) when (BrowserFailure(ex) || ex is ArgumentException) { e.Cancel = true; status("No se pudo preparar un destino local seguro para la descarga."); TrackFailure(); }
    }

    /// <summary>
    /// Fails any waiting automatic receipt and records an interruption in the tracked reception
    /// log.
    /// </summary>
    private void TrackFailure()
    {
        expectedAutomaticReceipt?.TrySetResult(false);
        expectedAutomaticReceipt = null;
        Track(files.NoteInterruptedAsync());
    }

    /// <summary>
    /// Counts downloads still in progress plus completed ones whose files are still being received.
    /// Interrupted, resumable downloads are not counted.
    /// </summary>
    private int ActiveDownloads => downloads.Count(static d => d.Completed || !d.Interrupted);

    /// <summary>
    /// Each final state is handled only once per download, through the Completed and Interrupted
    /// flags. A resumable interruption keeps the record and its handlers for ResumeDownloads. A
    /// non-resumable one is detached, removed and its partial file deleted.
    /// </summary>
    private void StateChanged(Download download)
    {
        var op = download.Operation;
        if (op.State == CoreWebView2DownloadState.Completed && !download.Completed)
        {
            download.Completed = true;
            Detach(download);
            Track(ProcessCompletedAsync(download));
        }
        else if (op.State == CoreWebView2DownloadState.Interrupted && !download.Interrupted)
        {
            download.Interrupted = true;
            download.AutomatedReceipt?.TrySetResult(false);
            TrackFailure();
            if (!closing) status("Descarga interrumpida. Puedes reanudarla manualmente si SAT y el navegador lo permiten. No se importó un archivo parcial.");
            if (!op.CanResume)
            {
                Detach(download);
                downloads.Remove(download);
                try { if (File.Exists(download.Path)) File.Delete(download.Path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Receives the finished file off the UI thread, then always resolves the receipt, removes the
    /// record and deletes the scratch file. received is true only when ReceiveAsync completed
    /// without an exception.
    /// </summary>
    private async Task ProcessCompletedAsync(Download download)
    {
        var received = false;
        try
        {
            await Task.Run(() => files.ReceiveAsync(download.Path, download.Kind, cancellation.Token));
            received = true;
            if (!closing) status("Descarga completa revisada. " + CountsText(files.Counts));
        }
        catch (OperationCanceledException) { if (!closing) status("Recepción detenida; los XML ya publicados se conservaron."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { if (!closing) status("La recepción no pudo guardar su resultado. Revisa el destino; se conservaron los archivos previamente publicados."); }
        finally
        {
            download.AutomatedReceipt?.TrySetResult(received);
            downloads.Remove(download);
            try { if (File.Exists(download.Path)) File.Delete(download.Path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The task must be added before observing: a task that has already finished is removed
    /// synchronously inside ObserveAsync.
    /// </summary>
    private void Track(Task task)
    {
        processing.Add(task);
        ObserveAsync(task);
    }

    /// <summary>
    /// Not awaited by callers; it reports the listed failures as status and always removes the task
    /// from processing.
    /// </summary>
    private async Task ObserveAsync(Task task)
    {
        try { await task; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { if (!closing) status("No se pudo actualizar el registro de recepción local."); }
        finally { processing.Remove(task); }
    }

    /// <summary>
    /// Pausing comes first so that late downloads are rejected. Cancelled operations then become
    /// Interrupted and go through StateChanged.
    /// </summary>
    internal void CancelDownloads()
    {
        downloadReceptionPaused = true;
        expectedAutomaticReceipt?.TrySetResult(false);
        expectedAutomaticReceipt = null;
        foreach (var download in downloads.Where(static d => !d.Completed).ToArray())
            try { if (download.Operation.State == CoreWebView2DownloadState.InProgress) download.Operation.Cancel(); } catch (Exception ex) when (BrowserFailure(ex)) { }
        status("Se solicitó detener las descargas activas. Los XML completos guardados se conservan.");
    }

    /// <summary>
    /// ActiveDownloads is evaluated again for every candidate. Clearing Interrupted makes the
    /// download count as active and lets a later interruption be handled again. For example, with
    /// three in progress and two resumable ones, only the first is resumed.
    /// </summary>
    internal void ResumeDownloads()
    {
        downloadReceptionPaused = false;
        foreach (var download in downloads.Where(static d => !d.Completed).ToArray())
            try { if (ActiveDownloads < 4 && download.Operation.State == CoreWebView2DownloadState.Interrupted && download.Operation.CanResume) { download.Interrupted = false; download.Operation.Resume(); } } catch (Exception ex) when (BrowserFailure(ex)) { }
        status("Reanudación solicitada manualmente para descargas que el navegador permite continuar.");
    }

    internal static string CountsText(CiecCounts counts) => $"Descargas completas {counts.Downloaded}; validados {counts.Validated}; CFDI importados {counts.Imported}; duplicados {counts.Duplicates}; conflictos {counts.Conflicts}; rechazos {counts.Rejected}; metadata guardada {counts.Metadata}; interrupciones {counts.Interrupted}.";

    /// <summary>
    /// Reviewing dates needs a fresh, matching inspection: taken during the current main
    /// navigation, less than five minutes ago, for an issued or combined task, and still matching
    /// the native contract.
    /// </summary>
    internal bool CanReviewCalendarDates => CanInspectCalendar && CanAutomate
        && (files.Context.Issued || files.Context.Both)
        && calendarReviewContract is { } inspected
        && inspected.Navigation == currentNavigation
        && DateTimeOffset.UtcNow - inspected.CapturedAt < TimeSpan.FromMinutes(5)
        && CiecCalendarDateReview.NativeContractMatches(inspected.Snapshot);

    /// <summary>
    /// Inspection needs an idle main view: no inspection, flow, main navigation, download or
    /// reception work in progress.
    /// </summary>
    internal bool CanInspectCalendar => !closing && !calendarInspectionRunning && !AutomationRunning && !automaticNavigationBusy && ActiveDownloads == 0 && processing.Count == 0 && host.Content is WebView2 { CoreWebView2: not null };

    /// <summary>
    /// Captures calendar diagnostics for the current screen and saves them. Any earlier review
    /// contract is dropped first, so a failed or changed inspection leaves none.
    /// calendarInspectionRunning blocks automation while it runs, and the finally block raises
    /// AccessChanged so the UI reads the availability again.
    /// </summary>
    internal async Task<CiecCalendarInspectionResult> InspectCalendarAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!owner.Dispatcher.CheckAccess() || !CanInspectCalendar || host.Content is not WebView2 { CoreWebView2: { } core }) throw new CiecAutoPause("La inspección requiere la ventana principal disponible y ninguna operación en curso.");
        if (!Allows(core.Source)) throw new CiecAutoPause("El diagnóstico no pertenece a un origen permitido.");
        calendarReviewContract = null;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token);
        // Access is refreshed first, and every condition is checked again afterwards because the
        // page may have changed in between.
        await RefreshAccessAsync();
        linked.Token.ThrowIfCancellationRequested();
        if (!CanInspectCalendar) throw new CiecAutoPause("La pantalla cambió antes de inspeccionar el calendario.");
        if (!Allows(core.Source)) throw new CiecAutoPause("El origen cambió antes de inspeccionar el calendario.");
        calendarInspectionRunning = true;
        var navigation = currentNavigation;
        var before = core.Source;
        var hostName = CiecOrigins.HostOnly(before);
        try
        {
            // A screen that is not recognized is saved as a diagnostic code without running the
            // script, for example AccessRequired as "access".
            if (accessState != CiecAccessState.PortalReady) return CiecCalendarDiagnostics.Save(files.Output, hostName, accessState switch { CiecAccessState.AccessRequired => "access", CiecAccessState.Loading => "loading", CiecAccessState.EmptyPage => "empty-page", _ => "screen-unrecognized" });
            var value = await core.ExecuteScriptAsync(CiecCalendarDiagnostics.Script).WaitAsync(TimeSpan.FromSeconds(8), linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            // A navigation or source change during the script invalidates the snapshot, so only
            // the navigation-changed code is saved.
            if (closing || navigation != currentNavigation || before != core.Source || automaticNavigationBusy) return CiecCalendarDiagnostics.Save(files.Output, hostName, "navigation-changed");
            var snapshot = CiecCalendarDiagnostics.Parse(value);
            var result = CiecCalendarDiagnostics.Save(files.Output, hostName, snapshot.Code, snapshot);
            // The contract records the navigation captured before the script, which
            // CanReviewCalendarDates compares with currentNavigation.
            if (CiecCalendarDateReview.NativeContractMatches(snapshot)) calendarReviewContract = new(snapshot, result.Path, navigation, DateTimeOffset.UtcNow);
            return result;
        }
        finally
        {
            calendarInspectionRunning = false;
            if (!closing) AccessChanged?.Invoke();
        }
    }

    internal CiecWebAutomaticPortal? AutomaticPortal { get; private set; }
    internal bool AutomationRunning { get; private set; }
    private Task<CiecAutoRunResult>? automaticRun;

    /// <summary>
    /// Runs one automatic download flow at a time on a recognized screen. The flow gets a fresh
    /// portal object and a token linked to the session. The finally block clears the run state, but
    /// keepFlowStatus stays set until RetryPublicAsync.
    /// </summary>
    internal async Task<CiecAutoRunResult> RunAutomaticAsync(CancellationToken token)
    {
        if (AutomationRunning) throw new CiecAutoPause("Ya hay una descarga automática en curso.");
        await RefreshAccessAsync();
        if (!CanAutomate) throw new CiecAutoPause(AccessMessage());
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token);
        try
        {
            downloadReceptionPaused = false;
            keepFlowStatus = true;
            AutomationRunning = true;
            AutomaticPortal = new(this);
            automaticRun = new CiecAutomaticController(files, AutomaticPortal, status, 30).RunAsync(linked.Token);
            return await automaticRun;
        }
        finally
        {
            automaticRun = null;
            AutomationRunning = false;
            AutomaticPortal = null;
        }
    }

    /// <summary>
    /// Runs one automation command in the main page and returns its JSON result. The command must
    /// be serializable and the call must be on the UI thread. Pages outside the allowed origins
    /// throw CiecAutoPause instead of running the script.
    /// </summary>
    internal async Task<JsonElement> ExecuteAutomaticAsync(object command, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (closing || !owner.Dispatcher.CheckAccess() || host.Content is not WebView2 { CoreWebView2: { } core }) throw new CiecAutoPause("La ventana principal SAT no está disponible; conserva la tarea y vuelve a abrir su sesión.");
        if (!Allows(core.Source)) throw new CiecAutoPause("La acción no pertenece a los orígenes SAT permitidos.");
        // The serialized JSON is inserted in place of __COMMAND__ and read by the script as an
        // object literal, so the command data never becomes script code of its own.
        var serialized = JsonSerializer.Serialize(command);
        // Dispatches on c.Op and returns an object with a Code, where 'ok' carries extra fields.
        // An access challenge answers 'access' to every command. Apart from Probe, every command
        // answers 'loading' while the document or an async postback is busy. Commands act only
        // through existing visible, enabled controls found by unique id or exact accent-folded
        // caption. Result and recovery rows must have the expected headers and formats, or a
        // specific error code is returned. __ciecAutoPending marks a query or page change until
        // its postback ends or the results table changes.
        var script = """
(()=>{
  const c=__COMMAND__, n=s=>(s||'').normalize('NFD').replace(/[\u0300-\u036f]/g,'').trim().replace(/\s+/g,' ').toLowerCase();
  const visible=e=>!!e&&e.getClientRects().length>0, enabled=e=>visible(e)&&!e.disabled&&e.getAttribute('aria-disabled')!=='true'&&!e.classList.contains('disabled');
  const get=id=>{const es=[...document.querySelectorAll('[id]')].filter(e=>e.id===id);return es.length===1?es[0]:null;};
  const result=()=>get('ctl00_MainContent_tblResult'), recovery=()=>get('ctl00_MainContent_GridViewReporte');
  const challenge=()=>!!document.querySelector('input[type="password"]')||[...document.querySelectorAll('[id*="aptcha"],input')].some(e=>visible(e)&&/captcha/i.test((e.id||'')+' '+(e.name||'')));
  const busy=()=>{try{return !!window.Sys?.WebForms?.PageRequestManager?.getInstance().get_isInAsyncPostBack();}catch{return false;}};
  const kind=()=>visible(recovery())?'Recovery':get('DdlAnio')?'Received':get('ctl00_MainContent_CldFechaInicial2_Calendario_text')?'Issued':'Other';
  const ok=x=>Object.assign({Code:'ok'},x||{});
  const click=e=>{if(!enabled(e))return false;e.click();return true;};
  const label=e=>n(e.textContent||(['submit','button'].includes(e.type)?e.value:''));
  const guid=/^[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$/i;
  const write=(e,value)=>{Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(e,value);e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));};
  const arm=t=>{window.__ciecAutoPending=true;try{const p=window.Sys?.WebForms?.PageRequestManager?.getInstance();if(p){const end=()=>{window.__ciecAutoPending=false;p.remove_endRequest(end);};p.add_endRequest(end);return;}}catch{}if(t){const o=new MutationObserver(ms=>{if(ms.some(m=>m.target===t||t.contains(m.target)||[...m.addedNodes,...m.removedNodes].some(x=>x===t||x.nodeType===1&&x.querySelector?.('#ctl00_MainContent_tblResult')))){window.__ciecAutoPending=false;o.disconnect();}});o.observe(t.parentElement||t,{childList:true,subtree:true,attributes:true,attributeFilter:['style','class']});}};
  const isoDate=s=>{let m=(s||'').trim().match(/^(\d{4})-(\d{2})-(\d{2})(?:[T ]|$)/);if(m)return m[1]+'-'+m[2]+'-'+m[3];m=(s||'').trim().match(/^(\d{2})\/(\d{2})\/(\d{4})(?:\s|$)/);return m?m[3]+'-'+m[2]+'-'+m[1]:null;};
  const resultRows=()=>{
    const t=result();if(!visible(t))return {Code:'results-missing'};
    if(t.rows.length>501)return {Code:'results-limit'};
    const hs=[...t.rows[0]?.cells||[]].map(e=>n(e.textContent)),ui=hs.indexOf('folio fiscal'),di=hs.indexOf('fecha de emision');
    if(ui<0||di<0)return {Code:'result-columns'};
    const rows=[];
    for(const r of [...t.rows].slice(1)){
      const checks=[...r.querySelectorAll('input[type="checkbox"]')].filter(e=>e.id==='ListaFolios'&&visible(e));
      if(!checks.length){if(r.querySelector('input[type="checkbox"]'))return {Code:'row-checkbox'};continue;}
      if(checks.length!==1||r.cells.length<=Math.max(ui,di))return {Code:'row-checkbox'};
      const uuid=r.cells[ui].textContent.trim(),date=isoDate(r.cells[di].textContent);
      if(!guid.test(uuid)||!date)return {Code:'result-row-format'};
      if(c.From&& (date<c.From||date>c.To))return {Code:'result-outside-period'};
      rows.push({Uuid:uuid.toUpperCase(),Checked:checks[0].checked,Enabled:enabled(checks[0])});
    }
    return {Code:'ok',rows,t};
  };
  const next=t=>{const es=[...t.querySelectorAll('a,button,input[type="submit"],input[type="button"]')].filter(e=>{const r=e.closest('tr');return !r||!r.querySelector('input[id="ListaFolios"]');});const ns=es.filter(e=>['siguiente','siguiente >','›','>'].includes(label(e)));return ns.length===1?ns[0]:null;};
  if(challenge())return {Code:'access'};
  if(c.Op==='Probe')return ok({Kind:kind(),Ready:document.readyState==='complete'&&!busy(),Pending:window.__ciecAutoPending===true,ResultsVisible:visible(result())});
  if(document.readyState!=='complete'||busy())return {Code:'loading'};
  if(c.Op==='Navigate'){
    if(!['Issued','Received','Recovery'].includes(c.Target))return {Code:'navigation-link'};
    if(!c.Force&&kind()===c.Target)return ok({Already:true});
    const wanted=c.Target==='Issued'?'consultar facturas emitidas':c.Target==='Received'?'consultar facturas recibidas':'recuperar descargas de cfdi';
    // Use existing public controls only. Never compose a SAT URL or read href/query/token values.
    const anchors=[...document.querySelectorAll('a')].filter(e=>!e.closest('#ctl00_MainContent_tblResult,#ctl00_MainContent_GridViewReporte'));
    const matches=anchors.filter(e=>n(e.textContent)===wanted),links=matches.filter(enabled);
    const menu=get('menuDesplegable'),homes=anchors.filter(e=>n(e.textContent)==='inicio'&&enabled(e));
    const report=code=>({Code:code,Kind:kind(),MatchCount:Math.min(matches.length,160),VisibleCount:Math.min(links.length,160),MenuAvailable:enabled(menu),HomeCount:Math.min(homes.length,160)});
    if(links.length>1)return report('navigation-ambiguous');
    if(links.length===1){links[0].click();return report('clicked');}
    if(c.OpenMenu&&menu?.tagName==='A'&&enabled(menu)){menu.click();return report('menu-opened');}
    // Inicio is an observed public breadcrumb; the following iteration re-discovers the target.
    if(c.GoHome&&homes.length===1){homes[0].click();return report('home-clicked');}
    return report('navigation-link');
  }
  if(c.Op==='AllDays'){
    const e=get('ctl00_MainContent_CldFecha_DdlDia');if(!e||e.tagName!=='SELECT')return {Code:'received-day'};
    return ok({AllDays:[...e.options].some(o=>/^todos(?: los dias)?$/.test(n(o.textContent)))});
  }
  if(c.Op==='Mode'){
    const e=get('ctl00_MainContent_RdoFechas');if(!e||e.type!=='radio'||!enabled(e))return {Code:'date-radio'};
    if(!e.checked){e.click();return {Code:'changed'};}return ok();
  }
  if(c.Op==='Choice'){
    const e=get(c.Id);if(!e||e.tagName!=='SELECT')return {Code:'select-missing'};if(!enabled(e))return {Code:'loading'};
    const months=['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre'];
    const matches=[...e.options].filter(o=>{
      const s=n(o.textContent);
      if(c.Mode==='all')return /^todos(?: los dias| los complementos)?$|^todas$|^todo$/.test(s)|| (c.AllowEmpty&&o.value===''&&/^seleccion(?:e|ar|a)(?: un complemento| complemento)?$/.test(s));
      if(c.Mode==='month')return s===months[c.Number-1]||new RegExp('\\b'+months[c.Number-1]+'\\b').test(s)||(/^\d{1,2}$/.test(s)&&Number(s)===c.Number);
      return /^\d{1,4}$/.test(s)&&Number(s)===c.Number;
    });
    if(matches.length!==1)return {Code:'public-option'};
    if(e.selectedIndex!==matches[0].index){e.selectedIndex=matches[0].index;e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));return {Code:'changed'};}return ok();
  }
  if(c.Op==='Clear'){
    for(const id of ['ctl00_MainContent_TxtUUID','ctl00_MainContent_TxtRfcReceptor','ctl00_MainContent_TxtRfcTercero']){const e=get(id);if(e&&e.tagName==='INPUT'&&e.type==='text')write(e,'');}
    return ok();
  }
  if(c.Op==='Date'){
    // Observed SAT widget: disabled display input, image trigger, Spanish
    // month/year heading, < and > buttons, numeric day cells and cerrar.
    // Use its own events; never write or enable the disabled display input.
    try{
      const owners=['ctl00_MainContent_CldFechaInicial2','ctl00_MainContent_CldFechaFinal2'];
      const owner=owners.find(id=>c.Id===id+'_Calendario_text'),e=get(c.Id);
      const match=/^(\d{4})-(\d{2})-(\d{2})$/.exec(c.Date||'');
      if(!owner||!e||e.tagName!=='INPUT'||e.type!=='text'||e.name!==owner.replace(/_/g,'$')+'$Calendario_text'||!match)return {Code:'calendar-field'};
      const year=Number(match[1]),month=Number(match[2])-1,day=Number(match[3]),date=new Date(Date.UTC(year,month,day));
      if(year<2022||year>2100||date.getUTCFullYear()!==year||date.getUTCMonth()!==month||date.getUTCDate()!==day)return {Code:'calendar-date'};
      const months=['enero','febrero','marzo','abril','mayo','junio','julio','agosto','septiembre','octubre','noviembre','diciembre'];
      const fields=owners.map(id=>get(id+'_Calendario_text')).filter(Boolean);
      if(fields.length!==2||fields.some((f,i)=>f.tagName!=='INPUT'||f.type!=='text'||f.name!==owners[i].replace(/_/g,'$')+'$Calendario_text'))return {Code:'calendar-field'};
      const near=(t,field)=>{const a=t.getBoundingClientRect(),b=field.getBoundingClientRect();return Math.abs(a.left-b.left)<=16&&a.top>=b.bottom-6&&a.top<=b.bottom+40&&a.width<=b.width+80;};
      const info=t=>{
        if(!visible(t)||t.closest('#ctl00_MainContent_tblResult,#ctl00_MainContent_GridViewReporte')||t.rows.length<5||t.rows.length>9||!fields.some(f=>near(t,f)))return null;
        const buttons=[...t.querySelectorAll('button,input[type="button"],a')];
        const previous=buttons.filter(b=>label(b)==='<'),next=buttons.filter(b=>label(b)==='>'),close=buttons.filter(b=>label(b)==='cerrar');
        if(previous.length!==1||next.length!==1||close.length!==1)return null;
        const headings=[...new Set([...t.querySelectorAll('td,th,span')].map(x=>n(x.textContent)).filter(x=>/^[a-z]+\s+20\d{2}$/.test(x)))];
        if(headings.length!==1)return null;
        const parts=headings[0].split(' '),mi=months.indexOf(parts[0]),yi=Number(parts[1]);if(mi<0||yi<2022||yi>2100)return null;
        const days=[...t.querySelectorAll('td')].filter(x=>!x.querySelector('table,input,select,button,a')&&/^(?:[1-9]|[12][0-9]|3[01])$/.test(n(x.textContent)));
        const numbers=days.map(x=>Number(n(x.textContent))),count=new Date(Date.UTC(yi,mi+1,0)).getUTCDate();
        if(numbers.length!==count||new Set(numbers).size!==count||numbers.some(x=>x>count))return null;
        return {t,previous:previous[0],next:next[0],close:close[0],days,month:yi*12+mi};
      };
      const calendars=[...document.querySelectorAll('table')].map(info).filter(Boolean);
      if(calendars.length>1)return {Code:'calendar-ambiguous'};
      const calendar=calendars[0],target=year*12+month;
      const selection=window.__ciecNativeDateSelection;
      const callbackReturned=selection?.FieldId===c.Id&&selection?.Date===c.Date&&selection?.CallbackReturned===true;
      if(c.Action==='Inspect')return ok({Ready:true,Closed:!calendar,Visible:!!calendar&&near(calendar.t,e),Month:calendar?.month??null,CallbackReturned:callbackReturned,
        Verified:callbackReturned&&!calendar&&e.value.length===10&&isoDate(e.value)===c.Date&&get(selection.OtherFieldId)?.value===selection.OtherValue});
      if(c.Action==='Prepare'){
        window.__ciecNativeDateSelection=null;
        // Keep the already validated calendar belonging to this field.
        // Closing it would require another trigger hit test for no reason.
        if(calendar&&!near(calendar.t,e)&&!click(calendar.close))return {Code:'calendar-close'};
        return {Code:'changed'};
      }
      if(c.Action==='Open'){
        if(calendar)return {Code:'calendar-changed'};
        const trigger=get(owner+'_BtnFecha2');if(!trigger||trigger.tagName!=='IMG'||!enabled(trigger))return {Code:'calendar-trigger'};
        trigger.scrollIntoView({block:'center',inline:'nearest'});
        const box=trigger.getBoundingClientRect(),hit=document.elementFromPoint(box.left+box.width/2,box.top+box.height/2);
        if(hit!==trigger&&!trigger.contains(hit))return {Code:'calendar-obscured'};
        trigger.click();return {Code:'changed'};
      }
      if(!calendar||!near(calendar.t,e))return {Code:'calendar-shape'};
      if(c.Action==='Move'){
        if(calendar.month!==c.Month||![-1,1].includes(c.Direction))return {Code:'calendar-changed'};
        if(!click(c.Direction<0?calendar.previous:calendar.next))return {Code:'calendar-arrow'};
        return {Code:'changed'};
      }
      if(c.Action==='Choose'){
        window.__ciecNativeDateSelection=null;
        if(calendar.month!==target)return {Code:'calendar-changed'};
        const cells=calendar.days.filter(x=>Number(n(x.textContent))===day);
        if(cells.length!==1||!enabled(cells[0]))return {Code:'calendar-day'};
        const cell=cells[0],native=cell.onclick,other=fields.find(f=>f.id!==c.Id),otherBefore=other.value;
        // A numeric td alone does not prove a clickable native day. An
        // unobserved delegated/child handler requires separate inspection.
        if(typeof native!=='function')return {Code:'calendar-handler'};
        let returned=false;
        const wrapped=function(event){const value=native.call(this,event);returned=true;return value;};
        cell.onclick=wrapped;
        try{cell.click();}finally{if(cell.onclick===wrapped)cell.onclick=native;}
        if(!returned)return {Code:'calendar-callback'};
        window.__ciecNativeDateSelection={FieldId:c.Id,Date:c.Date,CallbackReturned:true,OtherFieldId:other.id,OtherValue:otherBefore};
        return {Code:'changed'};
      }
      return {Code:'calendar-action'};
    }catch{return {Code:'calendar-script'};}
  }
  if(c.Op==='Query'){
    const e=get('ctl00_MainContent_BtnBusqueda');if(!e||e.type!=='submit'||!enabled(e))return {Code:'search-button'};
    arm(result());e.click();return {Code:'clicked'};
  }
  if(c.Op==='Results'){
    if(window.__ciecAutoPending===true)return {Code:'loading'};
    const rr=resultRows();if(rr.Code!=='ok')return rr;
    const more=next(rr.t),footers=[...rr.t.rows].filter(r=>r.cells.length===1&&r.cells[0].colSpan>1&&r.querySelector('a,button'));
    return ok({Uuids:rr.rows.map(r=>r.Uuid),HasNext:!!more&&enabled(more),PagingKnown:!!more,UnknownPaging:!more&&footers.length>0});
  }
  if(c.Op==='Next'){
    const t=result(),e=t&&next(t);if(!e||!enabled(e))return {Code:'next-page'};arm(t);e.click();return {Code:'clicked'};
  }
  if(c.Op==='Select'){
    const rr=resultRows();if(rr.Code!=='ok')return rr;
    const wanted=new Set(c.Uuids.map(x=>x.toUpperCase()));if(wanted.size!==c.Uuids.length||rr.rows.filter(r=>wanted.has(r.Uuid)).length!==wanted.size||rr.rows.some(r=>wanted.has(r.Uuid)&&!r.Enabled))return {Code:'selection-changed'};
    const general=get('seleccionador');if(general?.checked&&enabled(general))general.click();
    const hs=[...rr.t.rows[0].cells].map(e=>n(e.textContent)),ui=hs.indexOf('folio fiscal');
    for(const r of [...rr.t.rows].slice(1)){const e=r.querySelector('input[id="ListaFolios"][type="checkbox"]');if(!e||!visible(e))continue;const wantedHere=wanted.has(r.cells[ui]?.textContent.trim().toUpperCase());if(e.checked!==wantedHere)e.click();}
    const check=resultRows();return check.Code==='ok'&&check.rows.filter(r=>r.Checked).length===wanted.size&&check.rows.filter(r=>r.Checked).every(r=>wanted.has(r.Uuid))?ok():{Code:'selection-changed'};
  }
  if(c.Op==='Request'){
    const rr=resultRows();if(rr.Code!=='ok')return rr;const selected=rr.rows.filter(r=>r.Checked).map(r=>r.Uuid),wanted=new Set(c.Uuids.map(u=>u.toUpperCase()));
    if(selected.length!==wanted.size||selected.some(u=>!wanted.has(u)))return {Code:'selection-changed'};
    const e=get('ctl00_MainContent_BtnDescargar');if(!e||!enabled(e))return {Code:'download-request-button'};window.__ciecAutoConfirmed=false;e.click();return {Code:'clicked'};
  }
  if(c.Op==='Reply'){
    const nodes=[...document.querySelectorAll('[role="dialog"],.modal')].filter(visible),found=new Set();
    for(const e of nodes){const s=e.textContent||'';if(!/solicitud|folio de descarga/i.test(s))continue;for(const f of s.match(/[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}/ig)||[])if(!c.Uuids.some(u=>u.toLowerCase()===f.toLowerCase()))found.add(f.toUpperCase());}
    if(found.size===1){for(const id of ['btnAlertDCCerrar','snd-modal-close']){const e=get(id);if(enabled(e))e.click();}return ok({Folio:[...found][0]});}
    for(const e of nodes){const s=n(e.textContent);if(!/descargar/.test(s)||!/solicitud|comprobantes seleccionados|cfdi seleccionados/.test(s))continue;const bs=[...e.querySelectorAll('button,input[type="submit"],input[type="button"]')].filter(b=>enabled(b)&&['aceptar','confirmar','solicitar','descargar'].includes(label(b)));if(bs.length===1&&!window.__ciecAutoConfirmed){window.__ciecAutoConfirmed=true;bs[0].click();return {Code:'confirmed'};}}
    return ok({Folio:null});
  }
  if(c.Op==='Recovery'){
    const t=recovery();if(!visible(t))return {Code:'recovery-grid'};if(t.rows.length>501)return {Code:'recovery-limit'};
    const hs=[...t.rows[0]?.cells||[]].map(e=>n(e.textContent)),keys=['folio de descarga','rfc contribuyente','tipo descarga','cantidad de documentos','fecha de la solicitud de descarga'],ix=keys.map(k=>hs.indexOf(k));
    if(ix.some(i=>i<0))return {Code:'recovery-columns'};
    const rows=[];
    for(const r of [...t.rows].slice(1)){
      if(r.cells.length===1&&r.cells[0].colSpan>1){if(r.querySelector('a,button'))return {Code:'recovery-pagination'};if(['no hay registros','no existen solicitudes','no se encontraron registros'].includes(n(r.textContent)))continue;return {Code:'recovery-row'};}
      if(r.cells.length<=Math.max(...ix))return {Code:'recovery-row'};
      const folio=r.cells[ix[0]].textContent.trim(),rfc=r.cells[ix[1]].textContent.trim().toUpperCase(),type=n(r.cells[ix[2]].textContent),count=r.cells[ix[3]].textContent.trim(),date=r.cells[ix[4]].textContent.trim();
      if(!/^[a-z0-9-]{6,64}$/i.test(folio)||!/^([A-Z&Ñ]{3,4})[0-9]{6}[A-Z0-9]{3}$/.test(rfc)||date.length>64)return {Code:'recovery-row-format'};
      const ds=[...r.querySelectorAll('[id="BtnDescarga"]')];if(ds.length>1)return {Code:'recovery-action'};
      rows.push({Folio:folio,Rfc:rfc,Count:/^(?:[0-9]{1,4}|[0-9]{1,3}(?:,[0-9]{3})+)$/.test(count)?Number(count.replace(/,/g,'')):null,Xml:['xml','cfdi'].includes(type),Ready:ds.length===1&&enabled(ds[0]),DateText:date});
    }
    return ok({Rows:rows});
  }
  if(c.Op==='Download'){
    const t=recovery();if(!visible(t))return {Code:'recovery-grid'};
    const hs=[...t.rows[0]?.cells||[]].map(e=>n(e.textContent)),fi=hs.indexOf('folio de descarga');if(fi<0)return {Code:'recovery-columns'};
    const rs=[...t.rows].slice(1).filter(r=>r.cells[fi]?.textContent.trim().toLowerCase()===c.Folio.toLowerCase());if(rs.length!==1)return {Code:'recovery-association'};
    const ds=[...rs[0].querySelectorAll('[id="BtnDescarga"]')];if(ds.length!==1||!enabled(ds[0]))return {Code:'recovery-action'};ds[0].click();return {Code:'clicked'};
  }
  return {Code:'unsupported'};
})()
""".Replace("__COMMAND__", serialized, StringComparison.Ordinal);
        // Only the caller's token applies here, and the timeout only stops waiting for the result.
        var value = await core.ExecuteScriptAsync(script).WaitAsync(TimeSpan.FromSeconds(8), token);
        // A result text longer than 524,288 characters is refused instead of being parsed.
        if (value.Length > 524_288) throw new CiecAutoPause("Respuesta de estructura fuera de límites; no se seleccionan filas incompletas.");
        using var document = JsonDocument.Parse(value);
        var root = document.RootElement;
        // Anything other than a JSON object, such as null when the script returned undefined,
        // becomes the code "uncertain".
        if (root.ValueKind != JsonValueKind.Object) return JsonSerializer.SerializeToElement(new { Code = "uncertain" });
        // Cloned so the element stays valid after the document is disposed.
        var clone = root.Clone();
        // Only results carrying Ready, which are Probe answers, are turned into "loading" while a
        // main navigation is still running.
        return automaticNavigationBusy && clone.TryGetProperty("Ready", out _) ? JsonSerializer.SerializeToElement(new { Code = "loading" }) : clone;
    }

    /// <summary>
    /// Clicks the download button for one folio and waits up to two minutes for its reception. It
    /// returns true only when the download was accepted and received. Another download, pending
    /// reception work or an earlier receipt makes it throw CiecAutoPause.
    /// </summary>
    internal async Task<bool> DownloadAutomaticAsync(string folio, CancellationToken token)
    {
        if (ActiveDownloads != 0 || processing.Count != 0 || expectedAutomaticReceipt is not null) throw new CiecAutoPause("Espera a que termine la recepción activa antes de recuperar otro paquete.");
        var receipt = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the click, so DownloadStarting can hand this receipt to the download
        // it starts.
        expectedAutomaticReceipt = receipt;
        try
        {
            var result = await ExecuteAutomaticAsync(new { Op = "Download", Folio = folio }, token);
            // An "uncertain" answer may still hide a click, so it also waits for the receipt;
            // every other code means nothing was clicked.
            if (result.GetProperty("Code").GetString() is not ("clicked" or "uncertain")) return false;
            try { return await receipt.Task.WaitAsync(TimeSpan.FromMinutes(2), token); }
            catch (TimeoutException) { CancelDownloads(); return false; }
        }
        finally { if (ReferenceEquals(expectedAutomaticReceipt, receipt)) expectedAutomaticReceipt = null; }
    }

    /// <summary>
    /// Returns true at once when deferred cleanup already succeeded; otherwise StopCoreAsync starts
    /// once and later calls share the same task.
    /// </summary>
    internal Task<bool> StopAsync() => deferredCleanup is { IsCompletedSuccessfully: true, Result: true } ? Task.FromResult(true) : stopping ??= StopCoreAsync();

    /// <summary>
    /// A new process id gets a new exit signal, so later waits follow the current browser rather
    /// than one that has already exited.
    /// </summary>
    private void BindBrowser(uint pid)
    {
        if (browserProcessId == pid) return;
        // Retry can create a new controller in the same scratch profile.
        browserProcessId = pid;
        exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        scratch.BindBrowser(pid);
    }

    /// <summary>
    /// Returns false until the controllers are disposed and either there is no environment or the
    /// browser has exited. A missing scratch folder counts as done. Deletion is tried up to eight
    /// times with a 250 ms pause after each failure, about two seconds in total, before the folder
    /// is marked pending.
    /// </summary>
    private async Task<bool> FinishDeferredCleanupAsync()
    {
        if (!controllersDisposed || environment is not null && !exited.Task.IsCompleted) return false;
        if (!Directory.Exists(scratch.DirectoryPath)) return true;
        // When releasing fails, the folder is marked pending, and success is reported only if it
        // is already gone.
        try { scratch.Released(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { scratch.Pending(); return !Directory.Exists(scratch.DirectoryPath); }
        for (var attempt = 0; attempt < 8; attempt++)
        {
            if (scratch.Delete() || !Directory.Exists(scratch.DirectoryPath)) return true;
            await Task.Delay(250);
        }
        scratch.Pending();
        return false;
    }

    /// <summary>
    /// Waits for initialization to end, tolerating browser failures. It then closes popups, whose
    /// Closed handlers dispose their views, disposes the remaining views, and waits up to eight
    /// seconds for the browser to exit. Without an observed exit, cleanup is left to the
    /// BrowserProcessExited handler.
    /// </summary>
    private async Task FinishLateInitializationAsync()
    {
        try { if (initialization is not null) await initialization; }
        catch (Exception ex) when (BrowserFailure(ex)) { }
        foreach (var popup in popups.ToArray()) popup.Close();
        foreach (var view in views.ToArray()) view.Dispose();
        views.Clear();
        controllersDisposed = true;
        try { if (environment is not null) await exited.Task.WaitAsync(TimeSpan.FromSeconds(8)); }
        catch (TimeoutException) { }
        if (environment is null || exited.Task.IsCompleted) await (deferredCleanup ??= FinishDeferredCleanupAsync());
        cancellation.Dispose();
    }

    /// <summary>
    /// Unsubscribes the stored handlers; a download whose handlers were never stored is left
    /// unchanged.
    /// </summary>
    private static void Detach(Download d)
    {
        if (d.StateHandler is not null) d.Operation.StateChanged -= d.StateHandler;
        if (d.BytesHandler is not null) d.Operation.BytesReceivedChanged -= d.BytesHandler;
    }

    /// <summary>
    /// The exception types that catch filters here treat as browser or local I/O failures rather
    /// than as bugs.
    /// </summary>
    internal static bool BrowserFailure(Exception e) => e is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException;

    private static bool Allows(string? value) => CiecOrigins.Allows(value);

    private static string? SafeBrowserSource(WebView2 view)
    {
        try { return view.CoreWebView2?.Source; }
        catch (Exception ex) when (BrowserFailure(ex)) { return null; }
    }

    /// <summary>
    /// Marks the current main navigation as having started a download, but only for events raised
    /// by the main view's core. When that navigation was already recorded as cancelled and failed,
    /// the state returns to Loading, so the order in which the two events arrive makes no
    /// difference.
    /// </summary>
    private void RegisterAttachment(object? sender)
    {
        if (closing || host.Content is not WebView2 { CoreWebView2: { } core } || !ReferenceEquals(sender, core)) return;
        attachmentNavigation = currentNavigation;
        RecordNavigation("AttachmentStarted");
        if (cancelledNavigation == currentNavigation && accessState == CiecAccessState.LoadFailed) SetAccess(CiecAccessState.Loading);
    }

    /// <summary>
    /// Logs every completion, but only the main view's current navigation affects the state. A
    /// completion with status Unknown or OperationCanceled and no HTTP error is remembered as
    /// cancelled. If it started a download, it counts as an attachment and the page is checked
    /// again instead of being marked failed. For example, a package download canceling the page
    /// navigation with HTTP 0 keeps the state in Loading.
    /// </summary>
    private async void CompletedNavigation(WebView2 view, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (closing) return;
        RecordNavigation("NavigationCompleted", SafeBrowserSource(view), e.HttpStatusCode, e.WebErrorStatus.ToString(), e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled, e.NavigationId, DiagnosticContext(view), DiagnosticViewId(view), success: e.IsSuccess);
        if (!ReferenceEquals(host.Content, view) || e.NavigationId != currentNavigation) return;
        automaticNavigationBusy = false;
        if (!e.IsSuccess || e.HttpStatusCode >= 400)
        {
            if (e.HttpStatusCode < 400 && e.WebErrorStatus is CoreWebView2WebErrorStatus.Unknown or CoreWebView2WebErrorStatus.OperationCanceled)
            {
                cancelledNavigation = e.NavigationId;
                if (attachmentNavigation == e.NavigationId)
                {
                    RecordNavigation("AttachmentNavigationCompleted");
                    SetAccess(CiecAccessState.Loading);
                    await RefreshAccessAsync();
                    return;
                }
            }
            // A navigation already marked Blocked keeps that state instead of LoadFailed.
            if (accessState != CiecAccessState.Blocked) SetAccess(CiecAccessState.LoadFailed);
        }
        else await RefreshAccessAsync();
    }

    private sealed record DiagnosticView(int Id);

    /// <summary>
    /// One log entry. Host keeps only the host part, and State is the access state at the moment of
    /// logging.
    /// </summary>
    private sealed record CiecNavigationEvent(DateTimeOffset AtUtc, string Event, string? Host, int? Http, string? Error, bool? Cancelled, string State, ulong? NavigationId, string? Context, int? ViewId, int? FrameId, bool? IsRedirected, bool? IsSuccess, string? SourceKind);

    /// <summary>
    /// Tracks one accepted download from its start until its file is received or dropped.
    /// </summary>
    private sealed class Download
    {
        internal required CoreWebView2DownloadOperation Operation;
        internal required string Path;
        internal required string Kind;
        /// <summary>
        /// Set once when the operation completes; the record stays counted as active until
        /// reception ends.
        /// </summary>
        internal bool Completed;
        /// <summary>
        /// Set on interruption and cleared by ResumeDownloads when the operation is resumed.
        /// </summary>
        internal bool Interrupted;
        /// <summary>
        /// Resolved true when reception succeeded, and false on interruption or reception failure.
        /// </summary>
        internal TaskCompletionSource<bool>? AutomatedReceipt;
        internal EventHandler<object>? StateHandler;
        internal EventHandler<object>? BytesHandler;
    }
}
