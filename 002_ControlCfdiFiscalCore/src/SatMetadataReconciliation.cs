/*
 * Pairs imported XML documents with SAT metadata observations, keyed by download direction and
 * UUID, and yields one labelled row per key. Documents are filed as issued or received by
 * comparing their RFCs with the coverage RFC. Metadata is grouped by its own direction. Each key
 * is checked for contradictory metadata through Fingerprint, then compared field by field against
 * its most recently verified observation.
 */
namespace ControlCfdiFiscal.Core;

using System.Globalization;

internal sealed record SatMetadataMatch(string Uuid, string Direction, string Result, string Differences, string? LiteralStatus, int References, string? XmlHash);

/// <summary>
/// Reconciles XML observations with metadata snapshots by canonical UUID and
/// effective direction. The resulting state is explanatory: it never asserts
/// that SAT currently declares the UUID valid.
/// </summary>
internal static class SatMetadataReconciliation
{
    internal static IReadOnlyList<SatMetadataMatch> Build(Dossier batch, GeneralDownloadCoverage coverage)
    {
        // Keys compare by exact tuple equality, so a metadata UUID pairs only with an XML key that
        // has the same casing.
        var metadata = coverage.Metadata.GroupBy(m => (m.Direction, m.Document.Uuid)).ToDictionary(g => g.Key, g => g.ToArray());
        var xmlByKey = new Dictionary<(SatDownloadDirection Direction, string Uuid), ImportedDocument>();
        foreach (var item in batch.Documents)
        {
            var document = item.Document;
            if (document.IssuerRfc == coverage.Rfc)
            {
                // A document whose issuer and receiver are both the coverage RFC is filed under
                // both directions. Add throws if two documents share a UUID in one direction.
                xmlByKey.Add((SatDownloadDirection.Emitidos, document.Uuid.ToUpperInvariant()), item);
            }

            if (document.ReceiverRfc == coverage.Rfc)
            {
                xmlByKey.Add((SatDownloadDirection.Recibidos, document.Uuid.ToUpperInvariant()), item);
            }
        }

        var results = new List<SatMetadataMatch>();
        // Every key from either side appears once. Rows are sorted by direction, then by ordinal
        // UUID, so the output order is stable.
        foreach (var key in xmlByKey.Keys.Union(metadata.Keys).OrderBy(k => k.Direction).ThenBy(k => k.Uuid, StringComparer.Ordinal))
        {
            xmlByKey.TryGetValue(key, out var xml);
            metadata.TryGetValue(key, out var observations);
            observations ??= Array.Empty<SatMetadataObservation>();
            var latestObservation = observations
                .OrderByDescending(x => x.PackageVerificationUtc)
                .FirstOrDefault();
            // Conflict holds if observations differ in any fingerprinted field. It also holds if
            // observations sharing the latest verification time disagree on status or cancellation
            // date, even when their fingerprints match.
            var conflict = observations.Select(o => Fingerprint(o.Document))
                .Distinct(StringComparer.Ordinal)
                .Skip(1)
                .Any()
                || (latestObservation is not null
                    && observations
                        .Where(x => x.PackageVerificationUtc == latestObservation.PackageVerificationUtc)
                        .Select(x => (x.Document.Status, x.Document.CancelledAt))
                        .Distinct()
                        .Skip(1)
                        .Any());
            var differences = new List<string>();
            if (xml is not null && observations.Length > 0)
            {
                var document = xml.Document;
                // This cannot be null because observations is non-empty here.
                var row = latestObservation!.Document;
                if (document.IssuerRfc != row.IssuerRfc) differences.Add("RFC emisor");
                if (document.ReceiverRfc != row.ReceiverRfc) differences.Add("RFC receptor");
                if (document.IssuedAt != row.IssuedAt) differences.Add("Fecha emisión");
                if (document.Total != row.Amount) differences.Add("Total / monto");
                if (document.Type != row.Type) differences.Add("Tipo / efecto");
            }

            // Checks run in order and the first match wins. A conflict outranks a missing XML,
            // which outranks a flagged UUID conflict, then missing metadata, then field
            // differences.
            var result = conflict ? "Metadata contradictoria" : xml is null ? "XML no incluido" : xml.Findings.Any(f => f.Code == "UUID_CONFLICTO") ? "XML en conflicto" : observations.Length == 0 ? "Sin metadata compatible" : differences.Count > 0 ? "Diferencias XML/metadata" : "Coincidencia documental";
            // Status is withheld on conflict, so no single state is presented for contradictory
            // metadata.
            results.Add(new SatMetadataMatch(key.Uuid, key.Direction.ToString(), result, string.Join(", ", differences), conflict ? null : latestObservation?.Document.Status, observations.Length, xml?.Sha256));
        }

        return results.AsReadOnly();
    }

    /// <summary>
    /// Each part is length-prefixed ("abc" becomes "3:abc"), so a "|" inside a value cannot shift
    /// field boundaries. G29 renders 1.50 and 1.5 identically.
    /// </summary>
    internal static string Fingerprint(SatMetadataDocument d) =>
        string.Join("|", new[] { d.Uuid, d.IssuerRfc, d.ReceiverRfc, d.IssuedAt.Ticks.ToString(), d.CertifiedAt.Ticks.ToString(), d.Amount.ToString("G29", CultureInfo.InvariantCulture), d.Type, d.Fields["NombreEmisor"], d.Fields["NombreReceptor"], d.Fields["RfcPac"], d.Fields.GetValueOrDefault("RfcACuentaTerceros") ?? "", d.Fields.GetValueOrDefault("NombreACuentaTerceros") ?? "" }.Select(x => x.Length + ":" + x));
}
