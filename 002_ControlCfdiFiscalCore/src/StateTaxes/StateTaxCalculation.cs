/*
 * Holds one site's monthly state tax result with nullable amounts, rule status, pending notes,
 * UUIDs and named components, plus helpers to parse and show amounts. Parse yields null for blank
 * or rejected text, and Display shows null as "Pendiente", so such an amount is shown as pending
 * rather than zero.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace ControlCfdiFiscal.Core.StateTaxes;

/// <summary>Cálculo explicable de ISN e ISH por subcontrato con corte usable.</summary>
public sealed record StateTaxLineResult(
    Guid SiteId,
    string State,
    string SiteName,
    StateTaxKind Kind,
    int Month,
    decimal? Documented,
    decimal? Base,
    decimal? Principal,
    decimal? Additional,
    decimal? Calculated,
    decimal? PlatformWithheld,
    decimal? Payments,
    decimal? Payable,
    decimal? Deduction,
    StateTaxRuleStatus RuleStatus,
    string RuleSource,
    StateTaxFrequency Frequency,
    IReadOnlyList<string> Pending,
    IReadOnlyList<string> Uuids,
    IReadOnlyDictionary<string, decimal> Components)
{
    /// <summary>Origen usado para documentados: nómina tributaria, tabla sincronizada o CFDI directo.</summary>
    public string Origin { get; init; } = "";
}

public static class StateTaxAmount
{
    public static decimal? Parse(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        // Only a sign and a dot are allowed in invariant culture, so "1,200.50" fails, and "-5"
        // parses but is then rejected.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed) || parsed < 0 || parsed > 1_000_000_000_000m) return null;
        return parsed;
    }

    /// <summary>
    /// Uses Mexican currency format with two decimals.
    /// </summary>
    public static string Display(decimal? amount) => amount.HasValue ? amount.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) : "Pendiente";
}
