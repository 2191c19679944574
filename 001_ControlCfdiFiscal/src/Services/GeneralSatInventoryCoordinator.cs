/*
 * Builds a per-UUID inventory for one saved job by comparing accepted local XML with the metadata
 * rows found in the job's saved packages, and decides for each UUID whether a single by-folio XML
 * request may be prepared. Read walks every saved query, leasing it, counting its packages and
 * parsing saved metadata ZIPs through ReadMetadataPackage. It then reconciles the metadata against
 * the Excel batch and runs Decide on each match, adding the latest stored status observations to
 * the result. PrepareFolioRecovery rebuilds that snapshot before it records a recovery query, so
 * it acts only on a fresh decision. FindAcceptedXml looks up one accepted XML for a UUID on one
 * side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Opens a saved query, revalidates all packages, and applies metadata reconciliation.</summary>
internal sealed partial class GeneralSatInventoryCoordinator(GeneralSatJobStore store, string jobId)
{
    /// <summary>
    /// Turns one reconciliation match into explanatory text plus two flags: whether the item can
    /// continue and whether a new folio request may be prepared. It is pure and static, so Read and
    /// PrepareFolioRecovery get the same answer from the same inputs.
    /// </summary>
    internal static SatInventoryDecision Decide(
        SatMetadataMatch match,
        SatDownloadDirection direction,
        SatMetadataObservation? latest,
        IReadOnlyList<SatInventoryScope> scopes,
        bool xmlInputClean = true)
    {
        // An XML counts as present only when it has a hash and is not one of several conflicting
        // variants; most later branches apply only when this is false.
        var xmlSet = match.XmlHash is not null
            && match.Result is not "XML en conflicto";
        // The base text comes from the literal result label; any label not listed here, such as
        // "XML no incluido", falls through to the metadata-without-XML text.
        var cause = match.Result switch
        {
            "Coincidencia documental" =>
                "XML y metadata coinciden en los campos comparados; el estado SAT actual sigue sin consultar.",
            "Metadata contradictoria" =>
                "Filas de metadata incompatibles; revisar los ZIP originales antes de elegir un estado.",
            "XML en conflicto" =>
                "Hay variantes del mismo UUID; conservar originales y revisar procedencia.",
            "Diferencias XML/metadata" =>
                $"Difieren {match.Differences}; no sustituir el XML original.",
            "Sin metadata compatible" =>
                "XML local sin fila de metadata de este alcance; puede faltar la consulta o el paquete.",
            _ =>
                "La metadata menciona el UUID, pero no hay XML aceptado en los paquetes locales de este alcance."
        };
        // Candidate chunked scopes are CFDI queries on the same side whose interval contains the
        // metadata issue date, bounds included. With no latest metadata this is always empty.
        var exact = scopes.Where(s =>
            s.Content == SatDownloadContent.Cfdi
            && s.Direction == direction
            && latest is not null
            && latest.Document.IssuedAt >= s.From
            && latest.Document.IssuedAt <= s.Through).ToArray();
        // A folio scope is matched by UUID alone and is not checked for direction or date.
        var folioScope = scopes.FirstOrDefault(s =>
            s.Content == SatDownloadContent.Cfdi && s.Folio == match.Uuid);
        var chunked = exact.FirstOrDefault(s => s.Folio is null);
        // A folio request already made for this UUID takes priority over a date-range query that
        // covers it.
        var scope = folioScope ?? chunked;
        var status = latest?.Document.Status;
        // Cancellation is judged only for received documents: either a cancellation date or a
        // status of "0" or "Cancelado" marks the row as cancelled.
        var cancelled = direction == SatDownloadDirection.Recibidos
            && (latest?.Document.CancelledAt is not null
                || status is "0" or "Cancelado");
        // A missing status also counts here, because null does not match "1" or "Vigente".
        var currentReceived = direction == SatDownloadDirection.Recibidos
            && status is not ("1" or "Vigente");
        // Only the first matching case in this else-if chain adds text, so a cancelled item never
        // also gets the scope or package messages.
        if (!xmlSet && cancelled)
        {
            // State 1 is only the receipt set queried by the package endpoint;
            // a metadata certificate of cancellation is context, not a download.
            cause += " Metadata con fecha de cancelación: el canal de XML recibidos sólo solicita vigentes. Conservar la referencia; no prometer XML cancelado.";
        }
        else if (!xmlSet && scope is null)
        {
            // Reached when neither a folio scope nor a covering chunked scope exists.
            cause += " No existe una solicitud XML compatible en este trabajo.";
        }
        else if (!xmlSet && folioScope?.Complete == true)
        {
            // Checked before the general completion case so a finished folio request gets the
            // folio-specific text.
            cause += " La solicitud selectiva por folio ya terminó; conserva el resultado y revisa el paquete.";
        }
        else if (!xmlSet && scope?.Complete == true)
        {
            cause += " La solicitud XML ya terminó; revisar filtros, rechazos y contenido antes de otra solicitud.";
        }
        else if (!xmlSet && scope?.Ready > 0)
        {
            // Ready counts packages that were listed but not yet saved.
            cause += " Hay un paquete XML pendiente que puede descargarse desde el mismo folio.";
        }
        // The response-code text is added regardless of which branch above ran, but only when the
        // folio scope carries one of these two codes.
        if (!xmlSet && folioScope?.ResponseCode is "5005" or "5012")
        {
            cause += folioScope.ResponseCode == "5005"
                ? " SAT 5005: posible solicitud duplicada; conservar respuesta y no enviar otra automáticamente."
                : " SAT 5012: CFDI no disponible por este canal; conservar metadata y acuse.";
        }
        // Every condition must hold. For example, a received UUID with status "Vigente", result
        // "XML no incluido", no folio scope, a completed covering chunked query and no rejected
        // XML qualifies. Changing only the status to "Cancelado" blocks it.
        var canPrepareFolio = !xmlSet
            && !cancelled
            && !currentReceived
            && xmlInputClean
            && latest is not null
            && match.Result == "XML no incluido"
            && folioScope is null
            && chunked?.Complete == true;
        if (canPrepareFolio)
        {
            cause += " Se puede preparar una sola solicitud por folio fiscal para este UUID; requiere e.firma y autorización explícita.";
        }
        if (!xmlSet && currentReceived)
        {
            // Received XML requests are effectively current-only: status 1/Vigente
            // is the only metadata result that can be tied to a downloadable XML.
            cause += " Estado de metadata recibida no inequívocamente vigente: no se prepara solicitud XML por folio.";
        }
        // A folio request that is already pending or still in progress is reported so the caller
        // continues that request instead of preparing another one.
        if (!xmlSet && !cancelled && folioScope is not null && (
            folioScope.Ready > 0 || folioScope.State
                is "SAT en proceso" or "Folio por verificar" or "Preparada sin enviar"))
        {
            cause += " Ya existe una solicitud por folio con acuse local; continuar/consultar en lugar de preparar otra.";
        }
        // Offering continuation requires an existing folio request that either has ready packages
        // or has no uncertain ones, and it is withheld when the metadata rows contradict each
        // other.
        var shouldOffer = !xmlSet
            && !cancelled
            && folioScope is not null
            && (folioScope.Ready > 0 || folioScope.Uncertain == 0)
            && match.Result != "Metadata contradictoria";
        return new(cause, shouldOffer || canPrepareFolio, canPrepareFolio);
    }

    /// <summary>
    /// Accepts only the hyphenated "D" GUID form and rejects the all-zero GUID before loading the
    /// batch.
    /// </summary>
    internal ImportedDocument FindAcceptedXml(
        string uuid,
        SatDownloadDirection direction,
        CancellationToken cancellation = default)
    {
        if (!Guid.TryParseExact(uuid, "D", out var parsed) || parsed == Guid.Empty)
        {
            throw new ArgumentException("UUID de consulta inválido.");
        }
        var batch = new GeneralSatExcelCoordinator(store, jobId)
            .LoadBatch(cancellation).Item1;
        // Conflicting variants stop the lookup, so an arbitrary variant is never returned.
        if (batch.IsConflicted(uuid))
        {
            throw new InvalidOperationException(
                "El UUID tiene XML en conflicto; no se consulta automáticamente.");
        }
        // The requester RFC of the first saved query chooses the side. For Emitidos it must be the
        // issuer RFC, otherwise the receiver RFC. SingleOrDefault throws if more than one accepted
        // document matches.
        var rfc = store.Open(jobId).Queries[0].RequesterRfc;
        return batch.ForExcel().Documents
            .SingleOrDefault(x => x.Document.Uuid.Equals(
                    uuid, StringComparison.OrdinalIgnoreCase)
                && (direction == SatDownloadDirection.Emitidos
                    ? x.Document.IssuerRfc : x.Document.ReceiverRfc) == rfc)
            ?? throw new InvalidOperationException(
                "No hay XML aceptado de este UUID y sentido.");
    }

    /// <summary>
    /// Builds the full snapshot. This involves reading every saved query and metadata package, then
    /// reconciling, so each call re-reads local state instead of caching it.
    /// </summary>
    internal SatInventorySnapshot Read(CancellationToken cancellation = default)
    {
        var saved = store.Open(jobId);
        var submissions = new GeneralSatSubmissionCoordinator(
            store, jobId);
        var verification = new GeneralSatVerificationCoordinator(
            store, jobId, null, null);
        var packages = new GeneralSatPackageCoordinator(
            store, jobId, null);
        var excel = new GeneralSatExcelCoordinator(store, jobId).LoadBatch(cancellation);
        var metadata = new List<SatMetadataObservation>();
        var scopes = new List<SatInventoryScope>();
        var warnings = new List<string>();
        foreach (var query in saved.Queries)
        {
            cancellation.ThrowIfCancellationRequested();
            // The lease is disposed at the end of each loop iteration. A query that cannot be
            // leased is recorded as "En uso" with zero counts, and a warning marks the snapshot as
            // not atomic.
            using var lease = submissions.TryLease(query);
            if (lease is null)
            {
                scopes.Add(new(
                    query.CriteriaHash, query.Direction, query.Content, query.State,
                    query.Interval.Start, query.Interval.End, "En uso", 0, 0, 0, 0, null, query.Folio));
                warnings.Add(
                    $"{query.Direction} {query.Content} {query.Interval.Start:yyyy-MM-dd}: consulta en uso; inventario no atómico.");
                continue;
            }
            var (_, history, state) = verification.Read(query);
            var ids = state.PackageIds ?? [];
            var savedPackages = 0;
            var readyPackages = 0;
            var uncertain = 0;
            // Packages are counted only when verification reports them available and a history
            // exists; otherwise all three counters stay zero.
            if (state.State == GeneralSatTrackingState.PackagesAvailable && history is not null)
            {
                foreach (var id in ids)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var package = packages.ReadPackage(query, history, id);
                    if (package.State == GeneralSatPackageState.Saved)
                    {
                        savedPackages++;
                        // Only saved packages of metadata queries are parsed. Saved CFDI packages
                        // are only counted here, and their XML reaches this class through the
                        // Excel batch.
                        if (query.Content == SatDownloadContent.Metadata)
                        {
                            ReadMetadataPackage(
                                query, id, history, packages, metadata, warnings, cancellation);
                        }
                    }
                    else if (package.State == GeneralSatPackageState.Ready) readyPackages++;
                    else uncertain++;
                }
            }
            // Example: three listed IDs, all saved, gives "Paquetes completos". If two are saved
            // and one is ready, the state falls to "Paquetes pendientes o inciertos". An
            // awaiting-receipt query is labelled by whether its submission was ever attempted.
            var stateText = state.State switch
            {
                GeneralSatTrackingState.Empty => "Sin información",
                GeneralSatTrackingState.PackagesAvailable when ids.Count > 0 && savedPackages == ids.Count =>
                    "Paquetes completos",
                GeneralSatTrackingState.PackagesAvailable => "Paquetes pendientes o inciertos",
                GeneralSatTrackingState.Waiting or GeneralSatTrackingState.RetryLater => "SAT en proceso",
                GeneralSatTrackingState.ReadyToCheck => "Folio por verificar",
                GeneralSatTrackingState.AwaitingReceipt =>
                    submissions.Read(query).State == GeneralSatRequestState.NotAttempted
                        ? "Preparada sin enviar" : "Solicitud incierta o sin folio",
                _ => "Revisión requerida"
            };
            scopes.Add(new(
                query.CriteriaHash, query.Direction, query.Content, query.State,
                query.Interval.Start, query.Interval.End, stateText, ids.Count,
                savedPackages, readyPackages, uncertain, history?.Latest?.CompletedUtc, query.Folio,
                submissions.Read(query).ResponseCode));
        }

        // Coverage pairs the Excel rows with every metadata observation gathered above, keyed to
        // the first query's requester RFC.
        var coverage = new GeneralDownloadCoverage(
            saved.Queries[0].RequesterRfc,
            excel.Item2.Rows,
            metadata.AsReadOnly());
        var reconciliation = SatMetadataReconciliation.Build(
            excel.Item1.ForExcel(), coverage);
        IReadOnlyList<SatStatusObservation> observations;
        // Unreadable or invalid status observation files do not abort the snapshot: a warning is
        // added and every item is treated as having no status observations.
        try
        {
            observations = new SatStatusObservationStore(store, jobId).Read();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            warnings.Add("No se pudieron validar las observaciones locales de estado; conservar archivos para revisión.");
            observations = [];
        }
        // Observations are grouped by side and UUID, newest package verification first, so element
        // 0 is the latest metadata for Decide.
        var observationIndex = metadata
            .GroupBy(x => (x.Direction, x.Document.Uuid))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.PackageVerificationUtc).ToArray());
        var items = new List<SatInventoryItem>();
        foreach (var match in reconciliation)
        {
            cancellation.ThrowIfCancellationRequested();
            var direction = Enum.Parse<SatDownloadDirection>(match.Direction);
            // The dictionary key compares UUID text as stored, while status observations below are
            // matched case-insensitively.
            observationIndex.TryGetValue((direction, match.Uuid), out var metadataObservations);
            var latest = metadataObservations?.FirstOrDefault();
            var statuses = observations.Where(x => x.Uuid.Equals(match.Uuid, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.CompletedUtc).ToArray();
            var liveStatus = statuses.FirstOrDefault();
            // Example: statuses ordered [failed t3, ok t2, ok t1] give live = failed t3 and
            // previous = ok t2. For [ok t3, ok t2] the live success is skipped, so previous = ok
            // t2.
            var previousSuccess = statuses.Skip(liveStatus?.Successful is true ? 1 : 0)
                .FirstOrDefault(x => x.Successful);
            var coveredXml = match.XmlHash is not null
                && match.Result is not "XML en conflicto";
            // Rejected XML entries in the batch make the XML input unclean, which blocks preparing
            // any folio request.
            var decision = Decide(match, direction, latest, scopes,
                excel.Item1.Result.RejectedEntries == 0);
            var cause = decision.Cause;
            // A failed latest status query takes precedence. The earlier success is still reported
            // separately but is not presented as current.
            if (liveStatus?.Failure is not null)
            {
                cause += " La última consulta de estado falló; un estado anterior no se adopta como actual.";
            }
            else if (liveStatus?.Successful is true && previousSuccess?.Successful is true
                && liveStatus.Response.State != previousSuccess.Response.State)
            {
                cause += " Cambio observado entre consultas de estado con fechas distintas; conservar ambas observaciones.";
            }
            // Live status fields are filled only from a successful latest query. The detail text
            // lists at most 100 metadata observations and then counts the rest.
            items.Add(new SatInventoryItem(
                match.Uuid, direction, match.Result, coveredXml, metadataObservations?.Length > 0,
                match.LiteralStatus, latest?.Document.CancelledAt, latest?.PackageVerificationUtc,
                cause, decision.CanContinue, match.References, match.XmlHash,
                liveStatus?.Successful == true ? liveStatus.Response?.State : null,
                liveStatus?.Successful == true ? liveStatus.CompletedUtc : null, liveStatus?.Failure,
                previousSuccess?.Response?.State, previousSuccess?.CompletedUtc,
                latest?.Source,
                metadataObservations is null ? "Sin observaciones de metadata." :
                string.Join("; ", metadataObservations.Take(100).Select(x =>
                    $"{x.PackageVerificationUtc:yyyy-MM-dd HH:mm:ss} UTC: {x.Document.Status}, " +
                    $"cancelación {x.Document.CancelledAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "sin fecha"} [{x.Source}]")) +
                (metadataObservations.Length > 100 ? $"; {metadataObservations.Length - 100} observaciones adicionales en ZIP originales." : ""))
                {
                    MetadataIssuedAt = latest?.Document.IssuedAt,
                    MetadataSha256 = latest?.Sha256,
                    CanPrepareFolio = decision.CanPrepareFolio
                });
        }
        // Rejected XML is reported once per snapshot so that it is not read as the documents being
        // absent at the SAT.
        if (excel.Item1.Result.RejectedEntries > 0)
        {
            warnings.Add("XML rechazados por el lector: " +
                excel.Item1.Result.RejectedEntries +
                "; no se interpretan como ausencia SAT.");
        }
        return new(saved.Queries[0].RequesterRfc, saved.RequestedFrom,
            saved.RequestedThrough, DateTimeOffset.UtcNow,
            scopes.AsReadOnly(), items.AsReadOnly(), warnings.AsReadOnly());
    }

    /// <summary>
    /// Records one by-folio recovery query for a UUID after confirming, against a freshly built
    /// snapshot, that Decide still allows it.
    /// </summary>
    internal SatDownloadQuery PrepareFolioRecovery(
        string uuid,
        SatDownloadDirection direction,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        // A pending 305 rejection blocks any new request before the inventory is even read.
        if (new GeneralSatWorkflow(store, jobId, null)
            .ReadLocal().HasRejectedRequest305)
        {
            throw new InvalidOperationException(
                "Hay una solicitud 305 por revisar. Continúa sólo los folios ya aceptados; no se prepara una solicitud nueva.");
        }
        // SingleOrDefault throws if more than one inventory item matches the UUID and side.
        var item = Read(cancellation).Items.SingleOrDefault(
            x => x.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase)
                && x.Direction == direction)
            ?? throw new InvalidOperationException(
                "El UUID ya no está en este inventario.");
        // The metadata issue date sets the folio query's date, and the metadata hash is stored
        // with the recovery query, so both must be present.
        if (!item.CanPrepareFolio || item.MetadataIssuedAt is null
            || item.MetadataSha256 is null)
        {
            throw new InvalidOperationException(
                "El UUID no admite preparar una solicitud por folio en este corte.");
        }
        var requester = store.Open(jobId).Queries[0].RequesterRfc;
        var recovery = SatDownloadQuery.ForFolio(
            requester, item.Uuid, item.MetadataIssuedAt.Value, direction);
        return store.AddRecoveryQuery(jobId, recovery, item.MetadataSha256);
    }

    /// <summary>
    /// Reads every entry of a saved metadata package into observations dated by the verification
    /// that listed the package. A package that cannot be read adds a warning and nothing else.
    /// </summary>
    private static void ReadMetadataPackage(SatDownloadQuery query, string id, SatVerificationHistory history,
        GeneralSatPackageCoordinator packages, List<SatMetadataObservation> metadata, List<string> warnings,
        CancellationToken cancellation)
    {
        // Declared outside the try so the finally block can zero the archive bytes even when
        // reading fails.
        byte[]? archive = null;
        try
        {
            archive = packages.ReadVerifiedArchive(query, history, id);
            // Each observation is dated by the last verification attempt that listed this package
            // ID. If no attempt lists it, Last throws InvalidOperationException, which the catch
            // below turns into a warning.
            var verified = history.Attempts.Last(a => a.Response?.PackageIds.Contains(id, StringComparer.Ordinal) == true).CompletedUtc;
            using var source = new MemoryStream(archive, writable: false);
            using var zip = new ZipArchive(source, ZipArchiveMode.Read);
            // Entries whose names end in '/' are directory entries and carry no content.
            foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
            {
                cancellation.ThrowIfCancellationRequested();
                // The checked cast requires every entry to fit in an int-sized buffer. The buffer
                // is zeroed after parsing, whether parsing succeeded or failed.
                var content = new byte[checked((int)entry.Length)];
                try
                {
                    using (var stream = entry.Open()) stream.ReadExactly(content);
                    // The source label combines package ID and entry name so each observation can
                    // be traced back to its ZIP entry.
                    metadata.AddRange(SatMetadataReader.Read(content, query, id + " :: " + entry.FullName, verified, cancellation));
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(content); }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            // Observations already added from earlier entries of the same package remain in the
            // list when a later entry fails.
            warnings.Add($"{query.Direction} metadata {query.Interval.Start:yyyy-MM-dd}: paquete no legible; se conserva para revisión.");
        }
        finally { if (archive is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(archive); }
    }
}
