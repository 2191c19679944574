using System.Globalization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// A declared VAT balance as the screen edits it: one lot per origin period, with what was applied
/// before the year and what this year's current month takes. The calculation reads the matching
/// PreloadVatCredit, which the view keeps in step.
/// </summary>
public sealed class PreloadVatCreditLot
{
    public string Origin { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal AppliedBeforeYear { get; set; }
    public bool RefundRequested { get; set; }
    public string Support { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>Period (yyyy-MM) the lot was last applied to; empty before any application.</summary>
    public string Current { get; set; } = "";
    public decimal AmountApplied { get; set; }
    /// <summary>What is left to apply: the declared amount less earlier and current applications.</summary>
    public decimal Remaining => Math.Max(0m, Amount - AppliedBeforeYear - AmountApplied);
}

/// <summary>
/// An excess of rental deductions of an earlier month of the same year, applicable to a later
/// month once assigned; kept in step with PreloadRentalExcess for the calculation.
/// </summary>
public sealed class PreloadRentalCarryforward
{
    public string Origin { get; set; } = "";
    public decimal Amount { get; set; }
    public string Support { get; set; } = "";
    public string Status { get; set; } = "";
    public string Current { get; set; } = "";
}

public static class PreloadVatComputation
{
    /// <summary>
    /// VAT payable of one month (yyyy-MM) from its captured figures, before earlier balances:
    /// transferred, less creditable plus its signed adjustment, less client withholdings, plus
    /// other charges. Blank, unparseable or "No aplica" figures count as zero and a negative result
    /// is no liability.
    /// </summary>
    public static decimal EffectiveLiability(PreloadYearCapture y, string period)
    {
        if (!DateTime.TryParseExact(period, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) || at.Year != y.Year)
            throw new ArgumentException("Periodo inválido para el saldo IVA.");
        var p = y.Period(at.Month);
        decimal F(string key) => !p.NoApply.Contains(key) && decimal.TryParse(p.Fields.GetValueOrDefault(key), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        return Math.Max(0m, F("VatOutputOverride") - (F("VatInputOverride") + F("VatAdjustment")) - F("VatWithheldOverride") + F("VatCharges"));
    }
}
