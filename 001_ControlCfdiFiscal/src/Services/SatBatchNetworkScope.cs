/*
 * Two helpers for SAT batch work. SatBatchNetworkScope builds a frozen set of criteria from a
 * job's saved primary XML plan and makes it the active set for the current async flow, and Dispose
 * puts the previous set back, so scopes can nest when used with using. SatBatchOutputFolder
 * removes a trailing RFC, RFC/year or RFC/year/month from a chosen folder and reports whether the
 * caller should add the emitter and period folders itself.
 */
using System.Collections.Frozen; using System.Threading; using ControlCfdiFiscal.Core;
using System.IO; using System.Text.RegularExpressions;
namespace ControlCfdiFiscal.Services;

/// <summary>
/// Limita, dentro del flujo asíncrono actual, los criterios que un lote puede consultar en red;
/// al desecharse restaura el alcance anterior.
/// </summary>
internal sealed class SatBatchNetworkScope : IDisposable
{
    /// <summary>
    /// AsyncLocal lets the set flow into awaited continuations and child tasks, while a child's
    /// changes do not leak back. Null means no restriction.
    /// </summary>
    private static readonly AsyncLocal<IReadOnlySet<string>?> current = new();
    private readonly IReadOnlySet<string>? previous;
    private bool disposed;

    internal static IReadOnlySet<string>? Criteria => current.Value;
    /// <summary>
    /// With no active scope every criterion is allowed. Inside a scope, only exact ordinal matches
    /// pass.
    /// </summary>
    internal static bool Allows(string criteria) => current.Value?.Contains(criteria) ?? true;

    private SatBatchNetworkScope(IEnumerable<string> criteria)
    {
        // The outer value is saved before it is replaced, so that Dispose can restore it.
        previous = current.Value;
        current.Value = criteria.ToFrozenSet(StringComparer.Ordinal);
    }

    internal static SatBatchNetworkScope PrimaryXml(GeneralSatJobStore store, string job)
    {
        GeneralSatSavedJob state = store.OpenPrimary(job, validateComplementary: true);
        // An empty plan is rejected, and so is any query that is not plain CFDI content without a
        // folio.
        if (state.Queries.Count == 0 || state.Queries.Any(q => q.Content != SatDownloadContent.Cfdi ||
                                                               q.Folio is not null))
        {
            throw new InvalidOperationException("Batch network scope requires its original XML plan.");
        }
        return new(SatFragmentPlanner.EffectiveCriteria(store, job, state));
    }

    public void Dispose()
    {
        // Later calls do nothing, so the saved value is restored only once.
        if (disposed) return;
        current.Value = previous;
        disposed = true;
    }
}

/// <summary>
/// Si la carpeta elegida ya termina en RFC, RFC/año o RFC/año/mes, devuelve su carpeta padre
/// para que la estructura de emisor y periodo se aplique una sola vez.
/// </summary>
internal static class SatBatchOutputFolder
{
    private static readonly Regex Rfc = new("^[A-ZÑ&]{3,4}\\d{6}[A-Z0-9]{3}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Year = new("^(20\\d\\d|2100)$", RegexOptions.CultureInvariant);
    private static readonly Regex Month = new("^(0[1-9]|1[0-2])$", RegexOptions.CultureInvariant);

    internal static (string ParentPath, bool ApplyEmitterAndPeriod) Normalize(string chosen)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosen));
        List<string> segments = new();
        string cursor = full;
        // This collects up to the last three path segments and stops early at the root.
        for (int depth = 0; depth < 3; depth++)
        {
            string name = Path.GetFileName(cursor);
            string? parent = Path.GetDirectoryName(cursor);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(parent)) break;
            segments.Insert(0, name);
            cursor = parent;
        }
        // The longest tail is tried first. For example, C:\out\ABC010101XY1\2024\05 matches with
        // count 3, and the loop below climbs three levels to C:\out.
        for (int count = segments.Count; count >= 1; count--)
        {
            string[] tail = segments.Skip(segments.Count - count).ToArray();
            if (!Rfc.IsMatch(tail[0])) continue;
            if (count >= 2 && !Year.IsMatch(tail[1])) continue;
            if (count == 3 && !Month.IsMatch(tail[2])) continue;
            string root = full;
            for (int level = 0; level < count; level++) root = Path.GetDirectoryName(root)!;
            return (root, true);
        }
        // When nothing matches, the chosen folder is kept and the caller applies the emitter and
        // period structure.
        return (full, false);
    }
}
