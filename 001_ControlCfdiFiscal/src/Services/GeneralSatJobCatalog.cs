using System;
using System.Collections.Generic;
using System.Linq;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Vista local del catálogo de trabajos SAT. Solo agrupa RFC, período y cantidad de consultas:
/// nunca incluye importes, montos, nombres de terceros, números de serie ni los UUID guardados.
/// </summary>
internal sealed record GeneralSatJobCatalogRow(string Path, string Rfc, string Period, string Cutoff,
    int Queries, DateTimeOffset CapturedUtc)
{
    /// <summary>
    /// Replaces the record's generated ToString so logs and debugger views never print the RFC,
    /// period or path.
    /// </summary>
    public override string ToString() => "Trabajo SAT del catálogo (datos omitidos)";
}

/// <summary>Resultado del recorrido local: renglones visibles, ilegibles y si hubo demasiados.</summary>
internal sealed record GeneralSatJobCatalogResult(
    IReadOnlyList<GeneralSatJobCatalogRow> Rows, int Unreadable, bool Truncated)
{
    public override string ToString() => "Catálogo local SAT (datos omitidos)";
}

internal static class GeneralSatJobCatalog
{
    /// <summary>
    /// Reads at most <paramref name="limit"/> saved jobs (.cgj) of the folder, newest capture
    /// first. A file that cannot be opened is only counted; it is never changed.
    /// </summary>
    internal static GeneralSatJobCatalogResult Read(string folder, CancellationToken cancellation, int limit)
    {
        var store = new GeneralSatJobStore(folder);
        var files = System.IO.Directory.EnumerateFiles(store.Root, "*.cgj", System.IO.SearchOption.TopDirectoryOnly)
            .Take(limit + 1).ToArray();
        var rows = new List<GeneralSatJobCatalogRow>();
        var unreadable = 0;
        foreach (var path in files.Take(limit))
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                var job = store.Open(System.IO.Path.GetFileNameWithoutExtension(path));
                rows.Add(new(path, job.Queries[0].RequesterRfc,
                    $"{job.RequestedFrom:dd/MM/yyyy} al {job.RequestedThrough:dd/MM/yyyy}",
                    job.CapturedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), job.Queries.Count, job.CapturedUtc));
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException or System.Security.Cryptography.CryptographicException
                or System.Text.Json.JsonException)
            { unreadable++; }
        }
        return new(rows.OrderByDescending(r => r.CapturedUtc).ToArray(), unreadable, files.Length > limit);
    }

    /// <summary>Filtra por RFC o período solamente: nunca por UUID ni por datos del paquete.</summary>
    internal static IReadOnlyList<GeneralSatJobCatalogRow> Filter(
        GeneralSatJobCatalogResult result, string text)
    {
        // Blank or whitespace-only text trims to empty, which every Contains accepts, so all rows
        // come back; a null text throws.
        text = text.Trim();
        return result.Rows
            .Where(r => r.Rfc.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || r.Period.Contains(text, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
}

/// <summary>
/// Un trabajo SAT guardado localmente: el período pedido, el momento de captura
/// y las consultas que lo componen. Nunca incluye resultados de paquetes,
/// UUIDs, descargas ni conteos de CFDI.
/// </summary>
internal sealed class GeneralSatSavedJob
{
    internal string Id { get; }

    internal DateOnly RequestedFrom { get; }

    internal DateOnly RequestedThrough { get; }

    internal DateTimeOffset CapturedUtc { get; }

    internal string CalendarZone { get; }

    internal IReadOnlyList<SatDownloadQuery> Queries { get; }

    internal int StoredVersion { get; }

    internal GeneralSatSavedJob(string id, DateOnly from, DateOnly through, DateTimeOffset captured,
        string zone, IEnumerable<SatDownloadQuery> queries, int storedVersion = 0)
    {
        Id = id;
        RequestedFrom = from;
        RequestedThrough = through;
        CapturedUtc = captured;
        CalendarZone = zone;
        // Copying with ToArray freezes the query list, so later changes to the caller's sequence
        // do not reach the saved job; a null sequence throws here.
        Queries = Array.AsReadOnly(queries.ToArray());
        // Zero is the default when the caller gives no stored version.
        StoredVersion = storedVersion;
    }

    /// <summary>
    /// Like the catalog records, this text never includes the dates, zone or queries, so printing a
    /// job does not expose them.
    /// </summary>
    public override string ToString() => "Trabajo SAT local guardado (datos omitidos; no acredita envío)";
}
