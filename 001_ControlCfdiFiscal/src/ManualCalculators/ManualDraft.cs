/*
 * Holds a manual calculator's context and the user's draft entries: values, not-applicable fields,
 * example-filled fields and choices, each keyed by ordinal string comparison.
 */
namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>Nonfiscal local draft; never includes source XML or a personal/regime default.</summary>
public sealed record ManualContext(ManualRegime Regime, int Year, int Month);

public sealed record ManualField(string Key, string Label, string Tax, bool Adjustment = false, bool Coefficient = false);

public sealed class ManualDraft
{
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
    public HashSet<string> NoApply { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ExampleFields { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Choices { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Returns an empty string when no choice was stored for the key.
    /// </summary>
    public string Choice(string key) => Choices.GetValueOrDefault(key, "");
    public bool Example { get; set; }
}
