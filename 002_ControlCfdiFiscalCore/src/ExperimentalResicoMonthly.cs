namespace ControlCfdiFiscal.Core;

/// <param name="Year">Tax year.</param>
/// <param name="Month">Tax month.</param>
/// <param name="CollectedIncomeWithoutVat">CFDI-local collected income without VAT; client attests completeness.</param>
/// <param name="ReviewedWithheldIsr">Withholding reviewably attributable to the same month.</param>
/// <param name="EligibilityReviewed">Caller asserts complete eligibility review.</param>
/// <param name="SpecialRulesRequired">Business/freight requires a separate special computation.</param>
public sealed record ResicoMonthlyInput(int Year, int Month, decimal CollectedIncomeWithoutVat, decimal ReviewedWithheldIsr, bool EligibilityReviewed, bool SpecialRulesRequired);
public sealed record ResicoMonthlyEstimate(decimal Basis, decimal RatePercent, decimal GrossIsr, decimal WithholdingApplied, decimal EstimatedPayable, decimal UnappliedWithholding)
{
    /// <summary>
    /// Always false, so no estimate is treated as fileable.
    /// </summary>
    public bool ReadyForDeclaration => false;
    public string RuleVersion => ExperimentalResicoMonthly.RuleVersion;
}

/// <summary>
/// EXPERIMENTAL prototype for the optional/accumulative monthly declaration under LISR articles 113-E to 113-J.
/// 2026 tariff values come from the current official article.
/// Every other year intentionally throws with the message supplied by FiscalYearTables.
/// </summary>
public static class ExperimentalResicoMonthly
{
    public const string RuleVersion = "RESICO-PF-113E-113J-arithmetic-prototype-v1";
    public const string TableSource = "https://sidof.segob.gob.mx/notas/docFuente/5635286";
    public const string WithholdingSource = "https://wwwmat.sat.gob.mx/articulo/59511/articulo-113-j";

    /// <summary>
    /// Calculates an experimental monthly estimate.
    /// Excess withholding is returned; the ISR payable can never go below zero.
    /// </summary>
    public static ResicoMonthlyEstimate Calculate(ResicoMonthlyInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The month check comes first so an out-of-range month reports the month error even in
        // another year.
        if (input.Year != 2026 || input.Month is < 1 or > 12)
            throw new ArgumentException(input.Month is < 1 or > 12 ? "Mes fuera de rango (1 a 12)." : FiscalYearTables.PendingMessage(input.Year));
        // Unreviewed eligibility or special-rule cases are refused rather than estimated.
        if (!input.EligibilityReviewed || input.SpecialRulesRequired)
            throw new ArgumentException("Requiere elegibilidad revisada; casos especiales no implementados.");
        // Both amounts must be non-negative, at most 3,500,000 and hold at most two decimals.
        // Anything else is rejected, never clamped.
        foreach (var value in (decimal[])[input.CollectedIncomeWithoutVat, input.ReviewedWithheldIsr])
            if (value < 0m || value > 3_500_000 || decimal.Round(value, 2) != value) throw new ArgumentException("Importes MXN no negativos, con máximo dos decimales y dentro del límite del prototipo. Excesos requieren revisión, no cambio automático de régimen.");
        var income = input.CollectedIncomeWithoutVat;
        // Withholding with zero income is rejected here, which means a nonzero credit only ever
        // appears alongside income.
        if (income == 0m && input.ReviewedWithheldIsr != 0m) throw new ArgumentException("Retención sin ingreso del mes requiere conciliación especial.");
        // Brackets are inclusive upper bounds, so 25,000.00 takes 1% and 25,000.01 takes 1.1%.
        // Zero income gives a zero rate.
        decimal rate = income switch
        {
            0m => 0m,
            <= 25_000m => 1m,
            <= 50_000m => 1.1m,
            <= 83_333.33m => 1.5m,
            <= 208_333.33m => 2m,
            _ => 2.5m
        };
        // Rounded half away from zero to cents. For example, 30,000.00 at 1.1% gives a gross of
        // 330.00.
        var gross = decimal.Round(income * rate / 100m, 2, MidpointRounding.AwayFromZero);
        // Crediting at most the gross keeps the payable at zero or above. With 500.00 withheld
        // against 330.00, 330.00 is credited, nothing is payable and 170.00 stays unapplied.
        var credited = Math.Min(gross, input.ReviewedWithheldIsr);
        return new ResicoMonthlyEstimate(income, rate, gross, credited, gross - credited, input.ReviewedWithheldIsr - credited);
    }
}
