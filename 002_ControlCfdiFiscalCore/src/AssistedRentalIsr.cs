/*
 * Estimates one month's income tax on rental income from amounts the caller has already reviewed.
 * Calculate checks the input against a fixed monthly bracket table, derives the taxable base and
 * picks the one bracket that contains it. It then credits withheld tax and returns a result
 * record. Describe runs Calculate and turns the figures, plus fixed disclaimer and source lines,
 * into a plain-text memo. The result record reports false for declaration readiness and dossier
 * connection whatever the input.
 */
namespace ControlCfdiFiscal.Core;

public static class AssistedRentalIsrCalculator
{
    public const string Version = "PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1";
    public const string SourceUrl = "https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/anexos/Anexo-8-RMF-2026_DOF-28122025.pdf";
    public const string SourceSha256 = "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4";
    public const string LawSource = "https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf";
    /// <summary>
    /// Each bracket's Lower is one cent above the previous Upper, and the last bracket has no
    /// Upper. So any positive base with at most two decimals falls in exactly one bracket.
    /// </summary>
    static readonly IReadOnlyList<IsrBracket> Monthly =
    [
        new(0.01m, 844.59m, 0m, 1.92m), new(844.60m, 7168.51m, 16.22m, 6.4m),
        new(7168.52m, 12598.02m, 420.95m, 10.88m), new(12598.03m, 14644.64m, 1011.68m, 16m),
        new(14644.65m, 17533.64m, 1339.14m, 17.92m), new(17533.65m, 35362.83m, 1856.84m, 21.36m),
        new(35362.84m, 55736.68m, 5665.16m, 23.52m), new(55736.69m, 106410.50m, 10457.09m, 30m),
        new(106410.51m, 141880.66m, 25659.23m, 32m), new(141880.67m, 425641.99m, 37009.69m, 34m),
        new(425642.00m, null, 133488.54m, 35m)
    ];

    public static IReadOnlyList<IsrBracket> Tariff(int year, int month)
    {
        // Any year other than 2026, or a month outside 1 to 12, is rejected. Every accepted month
        // gets the same table.
        if (year != 2026 || month is < 1 or > 12) throw new ArgumentException("Sólo ISR mensual de arrendamiento del ejercicio 2026; no cálculo trimestral ni anual.");
        return Monthly;
    }

    public static AssistedRentalIsrResult Calculate(AssistedRentalIsrInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var table = Tariff(input.Year, input.Month);
        // Currency is compared exactly, so "mxn" or padded text is rejected.
        if (!input.MonthlyRentalScopeReviewed || input.SpecialRulesRequired || input.Currency != "MXN")
            throw new ArgumentException("Requiere PF arrendamiento mensual fuera de RESICO, importes MXN revisados y sin reglas especiales pendientes.");
        // Each amount must lie between zero and one trillion inclusive, with at most two decimals.
        // This keeps the base at whole cents, so the bracket lookup never lands in a one-cent gap.
        foreach (var amount in new[] { input.CollectedIncomeWithoutVat, input.ReviewedDeductions, input.ReviewedWithheldIsr })
            if (amount < 0 || amount > 1_000_000_000_000m || decimal.Round(amount, 2) != amount)
                throw new ArgumentException("Importes no negativos en MXN, hasta un billón y con máximo dos decimales; el límite es técnico, no fiscal.");
        if (input.ReviewedWithheldIsr > input.CollectedIncomeWithoutVat)
            throw new ArgumentException("Retención superior al ingreso del mes: requiere conciliación fuera de este cálculo asistido.");
        var margin = input.CollectedIncomeWithoutVat - input.ReviewedDeductions;
        var basis = Math.Max(0, margin);
        // Single throws if no bracket or several brackets match, and validated input avoids both.
        // Example: a base of 10000 matches the bracket starting at 7168.52.
        var bracket = basis == 0 ? null : table.Single(b => basis >= b.Lower && (b.Upper is null || basis <= b.Upper.Value));
        // The excess over Lower is taxed at Percent and added to Fixed, then rounded to cents.
        // Example: 10000 gives 420.95 + 2831.48 × 10.88% = 729.015024, which rounds to 729.02.
        var gross = bracket is null ? 0 : decimal.Round(bracket.Fixed + ((basis - bracket.Lower) * bracket.Percent / 100m), 2, MidpointRounding.AwayFromZero);
        // Withholding is credited only up to the gross tax. Example: a gross of 729.02 with 1000
        // withheld leaves 0 payable and 270.98 unapplied.
        var applied = Math.Min(gross, input.ReviewedWithheldIsr);
        // Deductions beyond income are reported but not carried forward. Example: income 10000 and
        // deductions 12000 give base 0, no bracket, gross 0 and 2000 unabsorbed.
        return new AssistedRentalIsrResult(basis, bracket, gross, applied, gross - applied, input.ReviewedWithheldIsr - applied, Math.Max(0, -margin));
    }

    public static string Describe(AssistedRentalIsrInput input)
    {
        // Invariant culture keeps a dot as the decimal separator whatever the machine's locale.
        string Money(decimal amount) => amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // Calculate runs first, so invalid input throws before any text is built.
        var result = Calculate(input);
        var sw = new System.Text.StringBuilder("ESTIMACIÓN MANUAL · ISR ARRENDAMIENTO MENSUAL · NO ES DECLARACIÓN SAT\n");
        sw.AppendLine($"Periodo: {input.Year}-{input.Month:00}; moneda: MXN. Sólo el mes, NO acumulado enero-mes.");
        sw.AppendLine($"Ingreso cobrado sin IVA, revisado: {Money(input.CollectedIncomeWithoutVat)}");
        sw.AppendLine($"Deducciones del mismo mes, previamente determinadas: {Money(input.ReviewedDeductions)}");
        sw.AppendLine($"Base: máximo de cero e ingreso menos deducciones = {Money(result.Basis)}");
        // Bracket is null only when the base is zero, so the else branch covers exactly that case.
        if (result.Bracket is { } b)
            sw.AppendLine($"Tramo: límite inferior {Money(b.Lower)}; cuota fija {Money(b.Fixed)}; tasa {b.Percent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%. Excedente: {Money(result.Basis - b.Lower)}.");
        else sw.AppendLine("Base cero: no se aplica tramo.");
        sw.AppendLine($"ISR antes de retenciones: {Money(result.GrossIsr)}");
        sw.AppendLine($"ISR retenido revisado: {Money(input.ReviewedWithheldIsr)}; aplicado en esta estimación: {Money(result.WithholdingApplied)}");
        sw.AppendLine($"ISR estimado a cargo: {Money(result.EstimatedPayable)}");
        sw.AppendLine($"Retención no aplicada: {Money(result.UnappliedWithholding)}. Informativo: no acredita saldo a favor ni traslado/devolución.");
        sw.AppendLine($"Deducciones que exceden ingreso: {Money(result.UnabsorbedDeductions)}. Este módulo no administra su aplicación posterior; revisar RLISR 197, no descartarlas por este límite técnico.");
        sw.AppendLine("No determina deducibilidad, opción del 35%, predial, retención del 10%, IVA, copropiedad, subarrendamiento, fideicomisos ni conversiones. No restar pagos provisionales de meses anteriores.");
        sw.AppendLine("Redondeo aritmético a centavos, mitad hacia fuera de cero; NO ajuste de pago a pesos. Requiere revisión fiscal independiente.");
        sw.AppendLine("No importa CFDI, no modifica expediente y no envía datos al SAT. Esta memoria no es aprobación ni comprobante de presentación/pago.");
        sw.AppendLine("Versión: PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1");
        sw.AppendLine("Fuentes: LISR arts. 114-116, https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf");
        sw.AppendLine("Tarifa: Anexo 8 RMF 2026, B.VI, tabla mensual art. 116, PDF pp. 12-13, DOF 28/12/2025. https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/anexos/Anexo-8-RMF-2026_DOF-28122025.pdf");
        sw.AppendLine("SHA-256 del PDF de tarifa: 69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4");
        return sw.ToString();
    }
}
public sealed record AssistedRentalIsrInput(int Year, int Month, string Currency, decimal CollectedIncomeWithoutVat, decimal ReviewedDeductions, decimal ReviewedWithheldIsr, bool MonthlyRentalScopeReviewed, bool SpecialRulesRequired);
public sealed record AssistedRentalIsrResult(decimal Basis, IsrBracket? Bracket, decimal GrossIsr, decimal WithholdingApplied, decimal EstimatedPayable, decimal UnappliedWithholding, decimal UnabsorbedDeductions)
{
    /// <summary>
    /// Both flags are constant false and do not depend on the calculated figures.
    /// </summary>
    public bool ReadyForDeclaration => false;
    public bool ConnectedToDossier => false;
    public string RuleVersion => AssistedRentalIsrCalculator.Version;
}
