/*
 * Holds a set of allowed criteria strings for the current async flow while the scope lives and
 * puts the earlier set back on disposal, so scopes nest. With no scope active, Allows accepts any
 * criteria.
 */
using System.Collections.Frozen;

namespace ControlCfdiFiscal.Services;

// Ownership: one async operation temporarily stores its criteria in an AsyncLocal scope.
internal sealed class SatIndividualQueryScope : IDisposable
{
    private static readonly AsyncLocal<IReadOnlySet<string>?> current = new();
    private readonly IReadOnlySet<string>? previous;
    private bool disposed;

    internal static IReadOnlySet<string>? Criteria => current.Value;
    internal static bool Allows(string criteria) => current.Value?.Contains(criteria) ?? true;

    internal SatIndividualQueryScope(IEnumerable<string> criteria)
    {
        previous = current.Value;
        // Matching is ordinal and case-sensitive.
        current.Value = criteria.ToFrozenSet(StringComparer.Ordinal);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        current.Value = previous;
    }
}
