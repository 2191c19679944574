/*
 * Automates downloading CFDI XML packages from a portal: it queries each slice of a date plan,
 * requests one package for each page that holds UUIDs not yet accepted locally or already
 * requested, then polls a recovery list to download that package by folio. A shared journal is
 * loaded once and saved after every state change, so an interrupted run resumes from recorded
 * requests instead of submitting again. RunAsync always drains saved MayHaveBeenSubmitted or
 * Pending requests through RecoverAsync before walking the plan. Whenever RecoverAsync returns
 * false, the run ends paused. Pause, access and cancellation exceptions all end through Finish.
 */
namespace ControlCfdiFiscal.Services;

/// <summary>
/// pollingAttempts bounds the recovery checks made for each request; with zero, RecoverAsync skips
/// polling, saves its fallback status and returns false.
/// </summary>
internal sealed class CiecAutomaticController(CiecFiles files, ICiecAutoPortal portal, Action<string> status, int pollingAttempts = 30)
{
    /// <summary>
    /// The single journal instance that every method mutates and writes back through files.
    /// </summary>
    internal CiecAutoJournal Journal { get; } = CiecAutoJournal.Load(files);

    /// <summary>
    /// Stores the message as journal status and saves it, then reports and returns the files
    /// summary rather than the message itself.
    /// </summary>
    private CiecAutoRunResult Finish(bool paused, bool cancelled, string message)
    {
        Journal.Status = message;
        Journal.Save(files);
        status.Invoke(files.AutomationSummary);
        return new(paused, cancelled, files.AutomationSummary);
    }

    /// <summary>
    /// Saved requests are recovered first, never sent again. Then every slice of the plan is
    /// queried page by page; a page with a UUID that is neither among the accepted XML nor in an
    /// earlier request is selected and requested once, recorded before the click, and recovered
    /// by folio before the next page. Any pause, access loss or cancel keeps the journal.
    /// </summary>
    internal async Task<CiecAutoRunResult> RunAsync(CancellationToken token)
    {
        try
        {
            // Requests are recovered one at a time; the first that cannot finish stops the run
            // with the status RecoverAsync left in the journal, and later saved requests wait for
            // the next run.
            foreach (var saved in Journal.Requests.Where(r => r.State is "MayHaveBeenSubmitted" or "Pending").ToArray())
                if (!await RecoverAsync(saved, token)) return Finish(true, false, Journal.Status);
            var context = files.Context;
            // Only received slices use the all-days option, so an issued-only task never opens the
            // received page to ask.
            var allDays = (context.Both || !context.Issued) && await portal.SupportsAllReceivedDaysAsync(token);
            var accepted = await files.AcceptedUuidsAsync(token);
            // Any request not explicitly marked NotSubmitted counts, so UUIDs whose submission is
            // uncertain are never requested again; matching ignores case.
            var requested = Journal.Requests.Where(r => r.State != "NotSubmitted").SelectMany(r => r.Uuids).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var slice in CiecAutoPlan.Build(context, allDays))
            {
                token.ThrowIfCancellationRequested();
                status.Invoke($"Consultando {(slice.Issued ? "emitidos" : "recibidos")} del {slice.From:dd/MM/yyyy} al {slice.To:dd/MM/yyyy}.");
                var pages = await portal.QueryAsync(slice, token);
                // The counter is saved as soon as the query returns, before any page is handled.
                Journal.IntervalsQueried++;
                Journal.Save(files);
                foreach (var page in pages)
                {
                    // A page is skipped only when every UUID is known, and an empty page is
                    // skipped too; one unknown UUID makes the whole page get requested, known
                    // UUIDs included.
                    if (page.Uuids.All(u => accepted.Contains(u) || requested.Contains(u))) continue;
                    // The baseline lets a request without a visible folio be matched later to the
                    // single new recovery row.
                    var baseline = (await portal.RecoveryAsync(token)).Select(r => r.Folio).ToArray();
                    await portal.SelectAsync(slice, page, token);
                    var request = new CiecAutoRequest { StartedLocal = DateTime.Now, Page = page.Index, Slice = slice, Uuids = page.Uuids, BaselineFolios = baseline };
                    Journal.Requests.Add(request);
                    Journal.Status = "Solicitud en curso; si se interrumpe, se recupera sin volver a solicitar.";
                    // Saved before the click: from here on the request may exist at SAT.
                    Journal.Save(files);
                    // Selection must already be on the page, since the request sends the UUIDs
                    // chosen by SelectAsync.
                    var reply = await portal.RequestAsync(page.Uuids, token);
                    if (!reply.Triggered)
                    {
                        // Marking it NotSubmitted keeps these UUIDs out of the requested set on
                        // later runs, so they can be requested again.
                        request.State = "NotSubmitted";
                        Journal.Save(files);
                        if (reply.AccessRequired) throw new CiecAutoAccessRequired();
                        throw new CiecAutoPause("El portal no aceptó la solicitud de descarga de los CFDI seleccionados; no se envió. Se conserva la tarea.");
                    }
                    // An invalid or missing folio leaves State as it was, and RecoverAsync then
                    // has to match the request through the baseline.
                    if (reply.Folio is { } folio && CiecAutoJournal.ValidFolio(folio)) { request.Folio = folio; request.State = "Pending"; }
                    Journal.Save(files);
                    // Prevents a later page or slice that repeats these UUIDs from triggering a
                    // second request in this run.
                    requested.UnionWith(page.Uuids);
                    if (!await RecoverAsync(request, token)) return Finish(true, false, Journal.Status);
                    // Reloaded after a download so that UUIDs just received count as accepted for
                    // the remaining pages.
                    accepted = await files.AcceptedUuidsAsync(token);
                }
            }
            // The check covers every request in the journal, including Partial ones left by
            // earlier runs.
            return Finish(false, false, Journal.Requests.Any(r => r.State == "Partial")
                ? "Consulta automática terminada con paquetes incompletos; se conservan sus folios sin repetir solicitudes."
                : "Consulta automática terminada; paquetes recibidos y conciliados por UUID.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return Finish(false, true, "Descarga automática detenida; se conservan las solicitudes registradas y los XML recibidos."); }
        catch (CiecAutoPause pause) { return Finish(true, false, pause.Message); }
        catch (CiecAutoAccessRequired access) { return Finish(true, false, access.Message); }
    }

    /// <summary>Con folio consulta repetidamente y descarga al primer estado listo. Sin folio solo adopta una fila nueva con RFC, XML, cantidad y hora compatibles; en ambos casos evita crear una solicitud duplicada.</summary>
    private async Task<bool> RecoverAsync(CiecAutoRequest request, CancellationToken token)
    {
        for (var attempt = 0; attempt < pollingAttempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            status.Invoke($"Recuperando solicitud guardada; comprobación {attempt + 1}/{pollingAttempts}. No se crea otra solicitud.");
            var rows = await portal.RecoveryAsync(token);
            if (request.Folio is null)
            {
                var candidates = rows.Where(r => !request.BaselineFolios.Contains(r.Folio, StringComparer.OrdinalIgnoreCase)).ToArray();
                // Adoption needs exactly one row absent from the baseline. Example: StartedLocal
                // 10:00 with the row requested at 10:08 is adopted, but 10:12 is not; two new rows
                // adopt nothing and polling continues.
                if (candidates is [{ } c] && c.Rfc.Equals(files.Context.Rfc, StringComparison.OrdinalIgnoreCase) && c.Xml && c.Count == request.Uuids.Length && c.RequestedAt is { } requested && Math.Abs((requested - request.StartedLocal).TotalMinutes) <= 10)
                {
                    request.Folio = c.Folio;
                    request.State = "Pending";
                    Journal.Save(files);
                }
            }
            if (request.Folio is not null)
            {
                var matches = rows.Where(r => r.Folio.Equals(request.Folio, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Two rows with the same folio make the package ambiguous, so nothing is
                // downloaded.
                if (matches.Length > 1) throw new CiecAutoPause("Folio repetido en recuperación; descarga detenida sin crear otra solicitud.");
                if (matches is [{ } row])
                {
                    // A null Count never equals the UUID count, so such a row pauses the run.
                    if (!row.Rfc.Equals(files.Context.Rfc, StringComparison.OrdinalIgnoreCase) || !row.Xml || row.Count != request.Uuids.Length) throw new CiecAutoPause("La solicitud no coincide con RFC, tipo XML y cantidad seleccionada. Conserva el folio para revisión; no se descarga por suposición.");
                    if (row.Ready)
                    {
                        // The attempt is counted and saved before downloading, so an interrupted
                        // download still shows up in the journal.
                        request.DownloadAttempts++;
                        Journal.Save(files);
                        // Returning false makes RunAsync end paused while the folio stays Pending
                        // for the next run.
                        if (!await portal.DownloadAsync(row.Folio, token)) { request.State = "Pending"; Journal.Status = "Descarga pendiente o interrumpida; el mismo folio se conservará para reanudar."; Journal.Save(files); return false; }
                        var local = await files.AcceptedUuidsAsync(token);
                        if (request.Uuids.All(local.Contains)) { request.State = "Received"; Journal.Status = "Paquete recibido y UUID seleccionados presentes en originales locales."; Journal.Save(files); return true; }
                        // A partial package is not retried on later runs, because startup recovery
                        // only picks MayHaveBeenSubmitted or Pending requests.
                        request.State = "Partial";
                        Journal.Status = "El paquete terminó, pero faltan UUID seleccionados entre los XML aceptados. Cobertura incompleta; se conserva el folio sin repetir la solicitud.";
                        Journal.Save(files);
                        return false;
                    }
                }
            }
            // No wait follows the last check.
            if (attempt + 1 < pollingAttempts) await portal.DelayAsync(token);
        }
        // Reached once every attempt is used without a completed download.
        Journal.Status = request.Folio is null
            ? "Solicitud posiblemente enviada, sin folio inequívoco. Falta respuesta con folio o una sola fila nueva con RFC, XML, cantidad y hora compatibles. No se vuelve a solicitar."
            : "El folio registrado sigue pendiente o no está visible. Vuelve a pulsar descarga automática para recuperar ese mismo folio; no se crea otra solicitud.";
        Journal.Save(files);
        return false;
    }
}

internal sealed record CiecAutoSlice(bool Issued, DateTime From, DateTime To, bool AllDays = false)
{
    /// <summary>
    /// Builds E or R, the From date as yyyyMMdd, a hyphen, then the To date in the same format.
    /// </summary>
    public string Key => (Issued ? "E" : "R") + From.ToString("yyyyMMdd") + "-" + To.ToString("yyyyMMdd");
}

internal sealed record CiecAutoPage(int Index, string[] Uuids, bool HasNext, bool PagingKnown);

/// <summary>
/// Count is nullable, and a null count never satisfies the count checks in RecoverAsync.
/// </summary>
internal sealed record CiecAutoRecovery(string Folio, string Rfc, int? Count, bool Xml, bool Ready, DateTime? RequestedAt);

/// <summary>
/// AccessRequired separates a lost session or CAPTCHA from other refusals when Triggered is false.
/// </summary>
internal sealed record CiecAutoRequestReply(bool Triggered, string? Folio, bool AccessRequired = false);

/// <summary>
/// RunAsync catches this and ends the run paused, using the exception message as the journal
/// status.
/// </summary>
internal sealed class CiecAutoPause(string message, string? code = null) : InvalidOperationException(message)
{ internal string? Code { get; } = code; }

/// <summary>
/// RunAsync turns this into a paused result and keeps the recorded requests.
/// </summary>
internal sealed class CiecAutoAccessRequired() : InvalidOperationException(
    "La sesión expiró o hay acceso/CAPTCHA pendiente. Ingresa tú en el portal y vuelve a pulsar descarga automática; se conservaron las solicitudes.");
