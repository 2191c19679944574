/*
 * Counts the unique accepted CFDI XML held locally for a job and turns progress into Spanish
 * status text. Stamp hashes the sorted CFDI request, tracking and package states into a
 * fingerprint. Read uses that fingerprint both as its cache key and to detect changes made while
 * the batch loads. Describe and Directions build messages from progress and a count, and Failure
 * wraps an exception as a pending count. The cache is locked only for lookups and stores; loading
 * happens outside the lock.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// A null Xml means the count is unknown, and Issue then says why.
/// </summary>
internal sealed record SatLocalXmlCount(int? Xml, int Rejected = 0, string? Issue = null);

internal sealed class SatLocalXmlCounter
{
    /// <summary>
    /// Keyed by store root and job id joined with "|". Each entry keeps the stamp its count was
    /// computed against.
    /// </summary>
    private readonly Dictionary<string, (string Stamp, SatLocalXmlCount Count)> cache = [];

    /// <summary>
    /// Builds three "|"-separated sections from CFDI items only, so metadata progress never changes
    /// the stamp. Each section is sorted, so the result does not depend on list order, and null
    /// PackageIds count as empty.
    /// </summary>
    internal static string Stamp(GeneralSatWorkflowResult progress) =>
        SatPollingPolicy.Hash(
            string.Join("|", progress.Requests
                .Where(p => p.Content == SatDownloadContent.Cfdi)
                .Select(p => $"{p.CriteriaHash}:{p.State}").Order()) +
            "|" + string.Join("|", progress.Tracking
                .Where(p => p.Content == SatDownloadContent.Cfdi)
                .Select(p => $"{p.CriteriaHash}:{p.State}:{string.Join(',', p.PackageIds ?? [])}").Order()) +
            "|" + string.Join("|", progress.Packages
                .Where(p => p.Content == SatDownloadContent.Cfdi)
                .Select(p => $"{p.CriteriaHash}:{p.PackageId}:{p.State}:{p.ArchivePath}").Order()));

    internal SatLocalXmlCount Read(
        GeneralSatJobStore store,
        string id,
        GeneralSatWorkflowResult progress,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var key = store.Root + "|" + id;
        var stamp = Stamp(progress);
        // Any busy CFDI package gives an unknown count at once, without loading or caching.
        if (progress.Packages.Any(p => p.Content == SatDownloadContent.Cfdi && p.State == GeneralSatPackageState.Busy))
            return new(null, 0, "Comprobando paquetes locales en uso");
        lock (cache)
        {
            // A cached count is reused only while the stamp is unchanged.
            if (cache.TryGetValue(key, out var hit) && hit.Stamp == stamp)
                return hit.Count;
        }
        // Loads outside the lock, so two callers can load the same key at once. The later store
        // overwrites the earlier one.
        var (batch, coverage) = new GeneralSatExcelCoordinator(store, id).LoadBatch(token);
        token.ThrowIfCancellationRequested();
        var after = new GeneralSatWorkflow(store, id).ReadLocal();
        // Re-stamps after loading. A changed stamp or a coverage row "En uso" gives an unknown
        // count that is not cached, so the next call loads again.
        if (stamp != Stamp(after) || coverage.Rows.Any(r => r.State == "En uso"))
            return new(null, 0, "Los paquetes están cambiando; se volverán a comprobar");
        var count = new SatLocalXmlCount(
            batch.Result.UniqueDocuments,
            batch.Result.RejectedEntries);
        lock (cache) cache[key] = (stamp, count);
        return count;
    }

    /// <summary>
    /// Only the exception's type name goes into the message.
    /// </summary>
    internal static SatLocalXmlCount Failure(Exception e) =>
        new(null, 0, "Recuento local pendiente de revisión (" + e.GetType().Name + ")");

    /// <summary>
    /// Compact mode returns short lines separated by newlines. Otherwise it returns one paragraph.
    /// A null count reads as a pending count in both modes.
    /// </summary>
    internal static string Describe(
        GeneralSatWorkflowResult progress,
        SatLocalXmlCount? count,
        int? publishedXml = null,
        bool excelVerified = false,
        bool compact = false)
    {
        if (compact)
        {
            // When Issue is null the concatenation adds nothing after "recuento pendiente."
            return (count?.Xml is { } compactCount
                    ? $"XML en PC: {compactCount} (UUID únicos)."
                    : "XML: recuento pendiente. " + count?.Issue) + "\n" +
                (progress.XmlLocallyFinished ? "Consultas XML terminadas." : "XML parcial o pendiente.") + "\n" +
                $"Metadata pendiente: {progress.PendingMetadataQueries}; revisión: {progress.ReviewMetadataQueries}.\n" +
                (excelVerified ? $"Excel ya generado ({publishedXml} XML)." : "Excel pendiente de generar/comprobar.") +
                (count?.Rejected > 0 ? $" Rechazos: {count.Rejected}." : "") +
                (progress.HasReview ? " Revisa incidencias." : "");
        }
        string message = count?.Xml is { } xml
                ? $"XML descargados en esta PC: {xml} (UUID únicos comprobados)."
                : "XML descargados en esta PC: recuento pendiente. " +
                    (count?.Issue ?? "Comprobando paquetes locales.");
        message += " " + (progress.XmlLocallyFinished
                ? "Consultas XML terminadas."
                : "Descarga XML parcial o pendiente; faltan consultas o revisión.");
        message += " " + Directions(progress);
        // The note about XML ready to save appears only for a positive count while CFDI queries
        // are still unfinished.
        if (count is not null && count.Xml > 0 && !progress.XmlLocallyFinished)
            message += " Hay XML disponibles para guardar; el seguimiento pendiente continúa.";
        if (count?.Rejected > 0)
            message += $" Entradas rechazadas: {count.Rejected}; revisa los originales.";
        // The metadata line depends on whether any metadata request exists at all, not on its
        // counts.
        message += progress.Requests.Any(p => p.Content == SatDownloadContent.Metadata)
            ? $" Metadata pendiente: {progress.PendingMetadataQueries}; por revisar: {progress.ReviewMetadataQueries}."
            : " Metadata: no consultada.";
        return message + (excelVerified
            ? $" Excel ya generado; XML en esa entrega: {publishedXml?.ToString() ?? "consultar resultados"}."
            : " Excel: aún no hay una entrega comprobada en esta ventana.");
    }

    /// <summary>
    /// Builds one phrase each for Emitidos and then Recibidos, skipping a direction with no CFDI
    /// requests. The first matching state wins, in this order: 305 rejection, unconfirmed send,
    /// response without tracking, complete, review, partial XML, pending.
    /// </summary>
    internal static string Directions(GeneralSatWorkflowResult progress)
    {
        var parts = new List<string>();
        foreach (var direction in new[]
                 {
                     SatDownloadDirection.Emitidos,
                     SatDownloadDirection.Recibidos
                 })
        {
            var queries = progress.Requests
                .Where(p => p.Content == SatDownloadContent.Cfdi && p.Direction == direction)
                .Select(p => p.CriteriaHash).ToHashSet(StringComparer.Ordinal);
            if (queries.Count == 0) continue;
            // Tracking and packages are matched only by criteria hash. The hash set already holds
            // only CFDI requests of this direction.
            var tracking = progress.Tracking.Where(p => queries.Contains(p.CriteriaHash)).ToArray();
            var packages = progress.Packages.Where(p => queries.Contains(p.CriteriaHash)).ToArray();
            bool rejected = progress.Requests.Any(r =>
                    queries.Contains(r.CriteriaHash) &&
                    r.State == GeneralSatRequestState.Rejected305);
            bool unconfirmed = progress.Requests.Any(r =>
                    queries.Contains(r.CriteriaHash) &&
                    r.State == GeneralSatRequestState.Unconfirmed);
            var invalidResponse = progress.Requests
                .Where(r =>
                    queries.Contains(r.CriteriaHash) &&
                    r.State == GeneralSatRequestState.ResponseWithoutTracking)
                .ToArray();
            // Complete requires as many tracking entries as distinct query hashes, each with
            // packages available or empty. Packages must cover exactly the same hashes, each
            // NoPackages or Saved. For example, two queries both tracked PackagesAvailable with
            // both packages Saved are complete.
            bool complete = !rejected &&
                tracking.Length == queries.Count &&
                tracking.All(p => p.State is GeneralSatTrackingState.PackagesAvailable or
                    GeneralSatTrackingState.Empty) &&
                queries.SetEquals(packages.Select(p => p.CriteriaHash)) &&
                packages.All(p => p.State is GeneralSatPackageState.NoPackages or
                    GeneralSatPackageState.Saved);
            bool review = tracking.Any(p => p.State is GeneralSatTrackingState.NeedsReview
                    or GeneralSatTrackingState.Damaged) ||
                packages.Any(p => p.State is GeneralSatPackageState.NeedsReview
                    or GeneralSatPackageState.Damaged);
            // A missing response code is shown as "sin código", and several codes are joined with
            // " / ".
            parts.Add(direction + ": " + (rejected ? "solicitud 305 por revisar"
                : unconfirmed ? "envío sin acuse; al continuar podrás decidir un nuevo intento"
                : invalidResponse.Length > 0 ? "respuesta SAT " +
                    string.Join(" / ", invalidResponse.Select(p => p.ResponseCode ?? "sin código")) +
                    " sin folio utilizable; requiere revisión"
                : complete ? "consultas XML terminadas"
                : review ? "requiere revisión"
                : packages.Any(p => p.State == GeneralSatPackageState.Saved)
                    ? "XML parciales disponibles; faltan consultas"
                    : "XML pendiente del SAT") + ".");
        }
        // Returns an empty string when neither direction has CFDI requests.
        return string.Join(" ", parts);
    }
}
