/*
 * Summarizes a bounded local SAT inventory: each counter dedupes rows by UUID case-insensitively,
 * and Summary joins those counts with the scope completeness check.
 */
namespace ControlCfdiFiscal.Services;

/// <summary>Inventario local y explícitamente acotado; no es alcance universal del RFC.</summary>
internal sealed record SatInventorySnapshot(
    string Rfc,
    DateOnly From,
    DateOnly Through,
    DateTimeOffset GeneratedUtc,
    IReadOnlyList<SatInventoryScope> Scopes,
    IReadOnlyList<SatInventoryItem> Items,
    IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Counts distinct UUIDs that have any row with XML, so rows "a" and "A" that both have XML
    /// count once.
    /// </summary>
    internal int XmlRecovered => Items.Where(x => x.HasXml).Select(x => x.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Counts a UUID only when some row has metadata and none of its rows has XML, so it never
    /// overlaps XmlRecovered.
    /// </summary>
    internal int MetadataOnly => Items.GroupBy(x => x.Uuid, StringComparer.OrdinalIgnoreCase).Count(g => g.Any(x => x.HasMetadata) && g.All(x => !x.HasXml));
    /// <summary>
    /// A UUID with a row where CanContinue is true and XML is missing counts even if another of its
    /// rows has XML.
    /// </summary>
    internal int Recoverable => Items.Where(x => x.CanContinue && !x.HasXml).Select(x => x.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Counts UUIDs never status-checked or whose latest status check failed.
    /// </summary>
    internal int WithoutCurrentStatus => Items.Where(x => x.StatusCheckedUtc is null || x.LatestStatusFailure is not null).Select(x => x.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Requires at least one Cfdi scope; metadata-only scopes alone never make coverage
    /// complete, and an empty scope list is partial.
    /// </summary>
    internal bool ScopeComplete => Scopes.Count > 0
        && Scopes.Any(x => x.Content == ControlCfdiFiscal.Core.SatDownloadContent.Cfdi)
        && Scopes.All(x => x.Complete)
        && Issues.Count == 0;
    /// <summary>
    /// The counts are always listed; only ScopeComplete picks the closing sentence.
    /// </summary>
    internal string Summary => $"XML recuperados: {XmlRecovered}; sólo metadata: {MetadataOnly}; "
        + $"pendientes recuperables: {Recoverable}; estado actual sin consulta: {WithoutCurrentStatus}. "
        + (ScopeComplete
            ? "Paquetes y filas revisados para los filtros guardados; no acredita universo fiscal global."
            : "Cobertura parcial o con incidencias; no se confirma un universo completo.");
}
