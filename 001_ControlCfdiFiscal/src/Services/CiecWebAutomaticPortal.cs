/*
 * Drives the SAT portal page in a WebView2 session, one checked step at a time, to query CFDI,
 * select them, request a download and recover download folios. Each step sends a JSON command
 * through Command, reads the returned Code and state fields, and waits with WaitReady before
 * moving on. Any unconfirmed or ambiguous outcome becomes a CiecAutoPause instead of a retry.
 * QueryAsync and SelectAsync both rerun Search for the same slice, so a page is found again by its
 * index. RequestAsync sets the requesting flag and the expected UUIDs, so OnScriptDialog can take
 * the new folio from the portal's native alert.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ControlCfdiFiscal.Core;
using Microsoft.Web.WebView2.Core;
namespace ControlCfdiFiscal.Services;
/// <summary>Descarga automática de CFDI mediante el portal público del SAT.</summary>
internal sealed partial class CiecWebAutomaticPortal : ICiecAutoPortal
{
    private readonly CiecBrowserSession session;
    /// <summary>
    /// Deadline shared by every wait inside one SetIssuedDateAsync call. That method rejects values
    /// at or below zero or above 45 seconds.
    /// </summary>
    internal TimeSpan CalendarWaitLimit { get; init; } = TimeSpan.FromSeconds(45);
    /// <summary>
    /// UUIDs of the current request. They are removed from alert text so that a selected UUID is
    /// not taken for the new folio. RequestAsync sets them and clears them in its finally block.
    /// </summary>
    private string[] expectedUuids = [];
    /// <summary>
    /// True only while RequestAsync runs. OnScriptDialog ignores every dialog when it is false.
    /// </summary>
    private bool requesting;
    /// <summary>
    /// OnScriptDialog writes both fields, RequestAsync resets them before each request and its
    /// polling loop reads them.
    /// </summary>
    private string? nativeFolio; private bool nativeError;
    public CiecWebAutomaticPortal(CiecBrowserSession session)
    {
        this.session = session;
    }
    /// <summary>
    /// Uses the invariant culture so the digits and calendar do not depend on the machine. For
    /// example, 5 March 2024 gives "2024-03-05".
    /// </summary>
    private static string Day(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Acts only on dialogs from allowed origins while a request runs, and never on prompts.
    /// Dialogs mentioning a password, a captcha or signing in are left untouched for the user.
    /// </summary>
    internal void OnScriptDialog(CoreWebView2ScriptDialogOpeningEventArgs e)
    { if (!requesting || !CiecOrigins.Allows(e.Uri) || e.Kind == CoreWebView2ScriptDialogKind.Prompt) return;
        string message = e.Message;
        if (Regex.IsMatch(message, "contrase|captcha|password|iniciar sesi", RegexOptions.IgnoreCase)) return;
        // A confirm is accepted only when it mentions "descargar" together with "seleccionad" or
        // "solicitud". Any other confirm is left for the user.
        if (e.Kind == CoreWebView2ScriptDialogKind.Confirm)
        { if (Regex.IsMatch(message, "descargar", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(message, "seleccionad|solicitud", RegexOptions.IgnoreCase)) e.Accept();
            return; }
        // Cada folio nativo pertenece solo al intento recién realizado; el aviso se acepta.
        if (e.Kind != CoreWebView2ScriptDialogKind.Alert ||
            !Regex.IsMatch(message, "solicitud|folio de descarga", RegexOptions.IgnoreCase)) return;
        // Takes GUID-shaped strings, upper-cases them, removes duplicates and drops the expected
        // UUIDs. Exactly one leftover becomes the folio. If an alert lists selected UUID A and new
        // B, B is kept; if two unknown GUIDs remain, nativeFolio stays null.
        var folios = Regex.Matches(message, @"[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}", RegexOptions.IgnoreCase)
            .Select(m => m.Value.ToUpperInvariant()).Distinct().Except(expectedUuids, StringComparer.OrdinalIgnoreCase).ToArray();
        if (folios.Length == 1) nativeFolio = folios[0];
        // Set from the text of every matching alert, whether or not a folio was found, so a later
        // alert overwrites an earlier value.
        nativeError = Regex.IsMatch(message, "error|no se pudo|rechaz", RegexOptions.IgnoreCase);
        e.Accept(); }
    /// <summary>
    /// Polls Probe every 250 ms for up to 30 seconds. Success needs Code "ok" and Ready, a matching
    /// Kind when one is given, and, if results is set, a visible table that is not pending. On
    /// timeout it pauses with a message that depends on results.
    /// </summary>
    private async Task WaitReady(string? kind, CancellationToken token, bool results = false)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            var probe = await Command(new { Action = "Probe" }, token, true);
            if (probe.GetProperty("Code").GetString() == "ok" && probe.GetProperty("Ready").GetBoolean() &&
                (kind == null || probe.GetProperty("Kind").GetString() == kind) &&
                (!results || probe.GetProperty("ResultsVisible").GetBoolean() && !probe.GetProperty("Pending").GetBoolean()))
                return;
            await Task.Delay(250, token);
        }
        throw new CiecAutoPause(results
            ? "Buscar CFDI no produjo una tabla terminada reconocible en 30 segundos. Falta verificar respuesta vacía, error o transición AJAX; no se repite una solicitud."
            : "La pantalla SAT no terminó la transición esperada; conserva la sesión y vuelve a pulsar descarga automática.");
    }
    /// <summary>
    /// Makes up to four Navigate attempts. The page may first open a menu or click the home link,
    /// and each of these is allowed once. "ok" and "clicked" both end with a wait for the target
    /// screen, and any other code pauses at once.
    /// </summary>
    private async Task Navigate(string target, CancellationToken token, bool force = false)
    {
        await WaitReady(null, token);
        bool menuTried = false;
        bool homeTried = false;
        for (int step = 0; step < 4; step++)
        {
            var result = await Command(new { Action = "Navigate", Target = target, Force = force,
                AllowMenu = !menuTried, AllowHome = !homeTried }, token);
            string code = result.GetProperty("Code").GetString() ?? "error";
            if (code == "ok") { await WaitReady(target, token); return; }
            // Opening the menu or clicking home counts as a detour. The loop settles the page and
            // tries again, no longer allowing that detour.
            if (code == "menu-opened") { menuTried = true; }
            else if (code == "home-clicked") { homeTried = true; }
            else if (code is "clicked") { await Task.Delay(350, token); await WaitReady(target, token); return; }
            else throw new CiecAutoPause("La navegación no devolvió una transición verificable; se conserva la tarea.");
            await Task.Delay(350, token);
            await WaitReady(null, token);
        }
        // After four detours, one more Navigate is sent with both detours disallowed, then the
        // task pauses.
        await Command(new { Action = "Navigate", Target = target, Force = force, AllowMenu = false, AllowHome = false }, token);
        throw new CiecAutoPause("La navegación no alcanzó el destino esperado; se conserva la tarea.");
    }
    /// <summary>
    /// Waits before and after the command, with 150 ms between, so a postback from one dropdown
    /// settles before the next is touched.
    /// </summary>
    private async Task Choice(string id, string mode, int number, CancellationToken token, bool allowEmpty = false)
    {
        await WaitReady(null, token);
        await Command(new { Action = "Choice", Id = id, Mode = mode, Number = number, AllowEmpty = allowEmpty }, token);
        await Task.Delay(150, token);
        await WaitReady(null, token);
    }
    /// <summary>
    /// Types nothing. It works the native calendar: Prepare, wait until the calendar is closed or
    /// visible, open it if needed, step one month at a time, Choose the day, then wait for
    /// Verified. One stopwatch counts all the waits against CalendarWaitLimit.
    /// </summary>
    internal async Task SetIssuedDateAsync(string id, DateTime date, CancellationToken token)
    {
        if (CalendarWaitLimit <= TimeSpan.Zero || CalendarWaitLimit > TimeSpan.FromSeconds(45))
            throw new ArgumentOutOfRangeException(nameof(CalendarWaitLimit));
        token.ThrowIfCancellationRequested();
        await WaitReady("Issued", token);
        string day = Day(date);
        var elapsed = Stopwatch.StartNew();
        // Sends one calendar action and requires the reply "changed". Any other reply pauses
        // without repeating the action.
        async Task Move(string action, int? month = null, int? direction = null)
        {
            token.ThrowIfCancellationRequested();
            var moved = await Command(new { Action = "Date", Part = action, Id = id, Day = day, Month = month, Direction = direction }, token);
            if (moved.GetProperty("Code").GetString() != "changed")
                throw new CiecAutoPause("La acción de calendario no confirmó su ejecución. Se conserva la tarea sin repetirla ni enviar Buscar CFDI.", "calendar-dispatch");
        }
        // Keeps polling Inspect every 100 ms while the reply is "ok" but not yet accepted, or
        // "loading". Any other code sends one more Inspect and then pauses.
        async Task<JsonElement> WaitState(Func<JsonElement, bool> accepted)
        {
            while (elapsed.Elapsed < CalendarWaitLimit)
            {
                token.ThrowIfCancellationRequested();
                var observed = await Command(new { Action = "Date", Part = "Inspect", Id = id, Day = day }, token, true);
                if (observed.GetProperty("Code").GetString() == "ok" &&
                    observed.GetProperty("Ready").GetBoolean() && accepted(observed))
                    return observed;
                if (observed.GetProperty("Code").GetString() is "ok" or "loading")
                {
                    await Task.Delay(100, token);
                    continue;
                }
                await Command(new { Action = "Date", Part = "Inspect", Id = id, Day = day }, token);
                throw new CiecAutoPause("La lectura del calendario quedó incierta; no se repite su acción.");
            }
            throw new CiecAutoPause("El calendario no terminó la transición nativa dentro del límite de espera. Se conserva la tarea sin enviar Buscar CFDI.", "calendar-timeout");
        }
        await Move("Prepare");
        var state = await WaitState(v => v.GetProperty("Closed").GetBoolean() || v.GetProperty("Visible").GetBoolean());
        if (!state.GetProperty("Visible").GetBoolean()) { await Move("Open"); state = await WaitState(v => v.GetProperty("Visible").GetBoolean()); }
        // Months counted from year zero: March 2024 gives 2024*12+3-1 = 24290. This is compared
        // with the Month value the page reports.
        int target = date.Year * 12 + date.Month - 1;
        int current = state.GetProperty("Month").GetInt32();
        // A gap of more than 120 months (ten years) pauses before any month is moved.
        if (Math.Abs(target - current) > 120)
            throw new CiecAutoPause("El calendario requiere más de 120 cambios de mes. Usa un periodo cercano o revisa las fechas manualmente; no se envió Buscar CFDI.");
        while (current != target)
        {
            // One month per step, waiting for the page to show exactly that month. With current
            // 24290 and target 24288, the page moves to 24289 and then to 24288.
            int direction = Math.Sign(target - current);
            await Move("Move", current, direction);
            int expected = current + direction;
            state = await WaitState(v => v.GetProperty("Visible").GetBoolean() && v.GetProperty("Month").GetInt32() == expected);
            current = expected;
        }
        await Move("Choose");
        await WaitState(v => v.GetProperty("Verified").GetBoolean());
        await WaitReady("Issued", token);
    }
    public async Task<bool> SupportsAllReceivedDaysAsync(CancellationToken token)
    {
        await Navigate("Received", token); await Command(new { Action = "Mode" }, token); await Task.Delay(250, token);
        await WaitReady("Received", token);
        var result = await Command(new { Action = "AllDays" }, token); return result.GetProperty("AllDays").GetBoolean();
    }
    private async Task Fill(CiecAutoSlice slice, CancellationToken token)
    {
        // Mode is sent after navigating, and the screen is awaited again before any period field
        // is set.
        await Navigate(slice.Issued ? "Issued" : "Received", token); await Command(new { Action = "Mode" }, token);
        await Task.Delay(300, token);
        await WaitReady(slice.Issued ? "Issued" : "Received", token);
        if (slice.Issued)
        {
            // Start and end dates use separate calendar fields, each set through the full calendar
            // sequence.
            await SetIssuedDateAsync("ctl00_MainContent_CldFechaInicial2_Calendario_text", slice.From, token);
            await SetIssuedDateAsync("ctl00_MainContent_CldFechaFinal2_Calendario_text", slice.To, token);
            // El inicio usa 00:00:00 y el final 23:59:59.
            foreach (bool start in new[] { true, false })
                foreach (string unit in new[] { "Hora", "Minuto", "Segundo" })
                    await Choice($"ctl00_MainContent_CldFecha{(start ? "Inicial2" : "Final2")}_Ddl{unit}", "number",
                        start ? 0 : unit == "Hora" ? 23 : 59, token);
        }
        else
        {
            // Received sets year, month and day from slice.From. The day uses "all" mode when
            // AllDays is set.
            await Choice("DdlAnio", "number", slice.From.Year, token);
            await Choice("ctl00_MainContent_CldFecha_DdlMes", "month", slice.From.Month, token);
            await Choice("ctl00_MainContent_CldFecha_DdlDia", slice.AllDays ? "all" : "number", slice.From.Day, token);
            foreach (bool start in new[] { true, false })
                foreach (string unit in new[] { "Hora", "Minuto", "Segundo" })
                    await Choice($"ctl00_MainContent_CldFecha_Ddl{unit}{(start ? "" : "Fin")}", "number", start ? 0 : unit == "Hora" ? 23 : 59, token);
        }
        // After clearing, the status filter is set to all. The complement filter is set to all and
        // may be empty.
        await Command(new { Action = "Clear" }, token);
        await Choice("ctl00_MainContent_DdlEstadoComprobante", "all", 0, token);
        await Choice("ddlComplementos", "all", 0, token, true);
    }
    /// <summary>
    /// Search fills the form, sends Query, waits 500 ms and then waits for a finished results
    /// table.
    /// </summary>
    private async Task Search(CiecAutoSlice slice, CancellationToken token)
    { await Fill(slice, token); await Command(new { Action = "Query" }, token); await Task.Delay(500, token); await WaitReady(null, token, true); }
    /// <summary>
    /// Reads at most 100 pages. Each page's UUID list, joined with commas, is its signature, and a
    /// repeated signature pauses. The page index is stored so SelectAsync can reach the page again.
    /// </summary>
    public async Task<IReadOnlyList<CiecAutoPage>> QueryAsync(CiecAutoSlice slice, CancellationToken token)
    {
        await Search(slice, token);
        var pages = new List<CiecAutoPage>(); var signatures = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < 100; index++)
        {
            var result = await Command(new { Action = "Results", From = Day(slice.From), To = Day(slice.To) }, token);
            var uuids = JsonSerializer.Deserialize<string[]>(result.GetProperty("Uuids"));
            if (!signatures.Add(string.Join(',', uuids!))) throw new CiecAutoPause("Siguiente repitió la misma página de UUID; paginación detenida.");
            // Paging the page cannot read pauses before the page is recorded, so the result never
            // claims full coverage.
            if (result.GetProperty("UnknownPaging").GetBoolean()) throw new CiecAutoPause(Failures["unknown-paging"]);
            bool more = result.GetProperty("HasNext").GetBoolean();
            pages.Add(new(index, uuids!, more, result.GetProperty("PagingKnown").GetBoolean()));
            if (!more) return pages;
            await Command(new { Action = "Next" }, token); await Task.Delay(350, token);
            await WaitReady(null, token, true);
        }
        throw new CiecAutoPause("Límite de 100 páginas por consulta. Reduce el periodo; no se afirma cobertura completa.");
    }
    /// <summary>
    /// Reruns the search from scratch and clicks Next page.Index times (two clicks for index 2),
    /// waiting for each table, before selecting that page's UUIDs.
    /// </summary>
    public async Task SelectAsync(CiecAutoSlice slice, CiecAutoPage page, CancellationToken token)
    {
        await Search(slice, token);
        for (int i = 0; i < page.Index; i++) { await Command(new { Action = "Next" }, token); await Task.Delay(350, token); await WaitReady(null, token, true); }
        await Command(new { Action = "Select", page.Uuids, From = Day(slice.From), To = Day(slice.To) }, token);
    }
    /// <summary>
    /// An "access" reply returns (false, null, true), and any code other than "clicked" or
    /// "uncertain" returns (false, null, false). Otherwise, after 500 ms, it checks up to eight
    /// times about 250 ms apart. A native error pauses, a folio from the alert wins, and after that
    /// a folio read by Reply is accepted.
    /// </summary>
    public async Task<CiecAutoRequestReply> RequestAsync(string[] selectedUuids, CancellationToken token)
    {
        expectedUuids = selectedUuids;
        requesting = true; nativeFolio = null; nativeError = false;
        try {
            var clicked = await session.ExecuteAutomaticAsync(new { Op = "Request", Uuids = selectedUuids }, token);
            if (clicked.GetProperty("Code").GetString() == "access") return new(false, null, true);
            if (clicked.GetProperty("Code").GetString() is not "clicked" and not "uncertain") return new(false, null, false);
            await Task.Delay(500, token);
            for (int i = 0; i < 8; i++)
            {
                if (nativeError) throw new CiecAutoPause("El portal informó un error de solicitud. Se revisará recuperación antes de crear otra solicitud.");
                if (nativeFolio is { } folio) return new(true, folio, false);
                var reply = await Command(new { Action = "Reply", UUIDS = selectedUuids }, token, true);
                if (reply.TryGetProperty("Folio", out var observed) && observed.ValueKind == JsonValueKind.String)
                    return new(true, observed.GetString(), false);
                await Task.Delay(250, token);
            }
            // The click went through but no folio was seen, so the result is (true, null, false).
            return new(true, null, false);
        } finally { requesting = false; expectedUuids = [];
        }
    }
    /// <summary>
    /// Navigates with force, then builds one entry per row. Count becomes null when it is not a
    /// JSON number.
    /// </summary>
    public async Task<IReadOnlyList<CiecAutoRecovery>> RecoveryAsync(CancellationToken token)
    {
        await Navigate("Recovery", token, true);
        var result = await Command(new { Action = "Recovery" }, token);
        var rows = new List<CiecAutoRecovery>();
        foreach (var row in result.GetProperty("Rows").EnumerateArray())
        {
            DateTime? requestedAt = null;
            // Reads the date with the es-MX culture. Only years 2022 to 2100 are kept, with an
            // unspecified kind; any other row gets a null date.
            if (DateTime.TryParse(row.GetProperty("DateText").GetString(), CultureInfo.GetCultureInfo("es-MX"),
                    DateTimeStyles.AllowWhiteSpaces, out var parsed) && parsed.Year is >= 2022 and <= 2100)
                requestedAt = DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
            rows.Add(new(row.GetProperty("Folio").GetString(),
                row.GetProperty("Rfc").GetString(),
                row.GetProperty("Count").ValueKind is JsonValueKind.Number ? row.GetProperty("Count").GetInt32() : null,
                row.GetProperty("Xml").GetBoolean(), row.GetProperty("Ready").GetBoolean(), requestedAt));
        }
        return rows;
    }
    public Task<bool> DownloadAsync(string folio, CancellationToken token) => session.DownloadAutomaticAsync(folio, token);
    /// <summary>
    /// Fixed 10-second wait that stops when the token is cancelled.
    /// </summary>
    public Task DelayAsync(CancellationToken token) => Task.Delay(TimeSpan.FromSeconds(10), token);
    /// <summary>
    /// Pause messages keyed by failure code. QueryAsync looks up "unknown-paging" here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Failures = new()
    {
        ["navigation-link"] = "No se encontró la opción pública después de revisar el menú y el enlace Inicio disponibles. Se conserva la tarea sin inventar una ruta.",
        ["navigation-ambiguous"] = "Hay varias opciones públicas visibles para el mismo destino. No se eligió una por suposición.",
        ["date-format"] = "Emitidos: falta formato de los campos Calendario_text (placeholder/title o fecha pública con forma reconocida). No se envía Buscar CFDI con una fecha supuesta.",
        ["calendar-field"] = "No se reconoce el campo y nombre públicos del calendario de Emitidos. Se conserva el periodo sin escribir en un campo deshabilitado.",
        ["calendar-shape"] = "No se reconoce un único calendario nativo junto al campo solicitado. Se guarda estructura y no se envía Buscar CFDI.",
        ["calendar-ambiguous"] = "Hay varios calendarios visibles; no se eligió uno por suposición.",
        ["calendar-obscured"] = "Otro elemento tapa el icono del calendario. Atiende tú el aviso del portal y conserva las fechas antes de continuar.",
        ["calendar-changed"] = "El calendario cambió durante la selección. Se conserva la tarea y no se repite una acción de mes incierta.",
        ["calendar-script"] = "El componente de calendario produjo un error. Se conservan la tarea y su estructura, sin enviar Buscar CFDI.",
        ["calendar-handler"] = "La celda del día no presenta un callback nativo propio comprobable. Hace falta observar su nodo o control real antes de continuar; no se envía Buscar CFDI.",
        ["calendar-callback"] = "El callback nativo del día no confirmó que terminara su ejecución. Se conserva la tarea sin aceptar la fecha ni enviar Buscar CFDI.",
        ["public-option"] = "Falta una opción pública inequívoca de año, mes, día, hora, estado Todos o complemento sin filtro. Se guardó estructura; no se usa un valor oculto por suposición.",
        ["result-columns"] = "Faltan columnas identificables Folio Fiscal y Fecha de Emisión en la tabla de resultados.",
        ["result-row-format"] = "La fila no presenta UUID y fecha de emisión con formato reconocido; no se solicita una selección ambigua.",
        ["result-outside-period"] = "El resultado contiene fechas fuera del intervalo enviado. No se solicita el paquete; hace falta verificar cómo el calendario envía las fechas.",
        ["selection-changed"] = "La selección cambió respecto de los UUID observados; no se envió otra solicitud.",
        ["recovery-columns"] = "Faltan las columnas observadas de recuperación: folio, RFC, tipo, cantidad y fecha de solicitud.",
        ["recovery-row-format"] = "El formato de folio/RFC/cantidad/fecha de la fila de recuperación requiere verificar su estructura.",
        ["recovery-pagination"] = "La recuperación muestra paginación no verificada; no se vincula una solicitud con un conjunto incompleto de filas.",
        ["recovery-action"] = "Falta el control único y disponible BtnDescarga en la fila del folio registrado.",
        ["next-page"] = "No se reconoce un control Siguiente inequívoco dentro de la tabla; cobertura incompleta.",
        ["unknown-paging"] = "La tabla contiene paginación sin un control Siguiente inequívoco. Se conserva la consulta y no se afirma cobertura completa."
    };
}
