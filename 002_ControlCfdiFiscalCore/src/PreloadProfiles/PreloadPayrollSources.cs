/*
 * Decides which payroll rows back a given field code and returns their distinct, non-blank UUIDs,
 * matched case-insensitively.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadPayrollSources
{
    public static string[] Ids(IEnumerable<PreloadPayroll> payroll, string code) => payroll.Where(p => Relevant(p, code)).Select(p => p.Uuid).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// An unknown (null) amount still counts, so only a known zero excludes a row.
    /// </summary>
    private static bool Amount(decimal? value) => value is null || value != 0;
    /// <summary>
    /// Gross sums taxed and exempt, so a null in either counts as unknown. ISR codes also require
    /// the row's group, and unknown codes match no row.
    /// </summary>
    public static bool Relevant(PreloadPayroll p, string code) => code switch { "PayrollWorkers" => !string.IsNullOrWhiteSpace(p.Worker), "PayrollCfdiCount" => true, "PayrollGross" or "PayrollGrossXmlKnown" => Amount(p.Taxed + p.Exempt), "PayrollTaxed" => Amount(p.Taxed), "PayrollExemptConsidered" or "PayrollExempt" => Amount(p.Exempt), "PayrollSalaryIsr" or "PayrollPay" or "NOMINA" or "PayrollSalaryXmlKnown" => p.Group == "Salarios" && Amount(p.Isr), "PayrollAssimilatedIsr" or "PayrollAssimilatedXmlKnown" => p.Group == "Asimilados" && Amount(p.Isr), _ => false };
}
