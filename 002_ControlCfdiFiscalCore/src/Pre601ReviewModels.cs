/*
 * Parses manually edited amount text and decides which value a concept uses: the original figure,
 * zero for "not applicable", or the parsed edit. Pre601PayrollSources selects the payroll UUIDs
 * that back a given concept.
 */
using System.Globalization;

namespace ControlCfdiFiscal.Core;

public static partial class Pre601ConceptAmounts
{
    /// <summary>
    /// Accepts an optional minus sign, digits either plain or in comma-grouped thousands, and up to
    /// two decimals: "1,234.50" and "1234" match, "1234,5" and "12,34" do not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^-?(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d{1,2})?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex AmountPattern();

    public static decimal? Parse(string? text, bool signed = false)
    {
        // Currency marks are stripped first, so "$1,234.50 MXN" parses as 1234.50.
        var v = (text ?? "").Trim().Replace("MXN", "", StringComparison.OrdinalIgnoreCase).Replace("$", "", StringComparison.Ordinal).Trim();
        // Returns null for empty or badly formatted text, for values beyond one trillion in either
        // direction, and for negatives unless signed is set.
        return v.Length == 0 || !AmountPattern().IsMatch(v) ||
               !decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n) ||
               n < -1_000_000_000_000m || n > 1_000_000_000_000m || (!signed && n < 0) ? null : n;
    }

    public static decimal? Effective(IReadOnlyDictionary<string, Pre601ConceptEdit>? edits, string key, decimal? original, bool manual)
    {
        if (!manual || edits is null || !edits.TryGetValue(key, out var edit)) return original;
        // Only the "IVA.VatAdjustment" concept may be negative; a text that does not parse yields
        // null.
        return edit.NoApply ? 0m : Parse(edit.Value, key == "IVA.VatAdjustment");
    }

    /// <summary>
    /// Flags exactly the case where Effective would return null because an applicable edit failed
    /// to parse.
    /// </summary>
    public static bool Invalid(IReadOnlyDictionary<string, Pre601ConceptEdit>? edits, string key, bool manual) =>
        manual && edits is not null && edits.TryGetValue(key, out var edit) && !edit.NoApply && Parse(edit.Value, key == "IVA.VatAdjustment") is null;
}

public static class Pre601PayrollSources
{
    public static string[] Ids(IEnumerable<PrePayroll> payroll, string concept) =>
        payroll.Where(p => Relevant(p, concept)).Select(p => p.Uuid).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// A missing amount counts as relevant; only an explicit zero excludes the entry.
    /// </summary>
    private static bool Amount(decimal? value) => value is null || value.Value != 0m;

    /// <summary>
    /// Salary and Payable share one rule, and unknown concepts match no entry.
    /// </summary>
    public static bool Relevant(PrePayroll p, string concept) => concept switch
    {
        "Wages" => Amount(p.Sueldos),
        "Taxable" => Amount(p.Gravado),
        "Exempt" => Amount(p.Exento),
        "Salary" or "Payable" => p.Grupo == "Salarios" && Amount(p.Isr),
        "Assimilated" => p.Grupo == "Asimilados" && Amount(p.Isr),
        _ => false
    };
}
