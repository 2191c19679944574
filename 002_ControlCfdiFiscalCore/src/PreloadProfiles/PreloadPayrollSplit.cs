/*
 * Resolves payroll ISR for the Salarios and Asimilados groups, keeping a known XML amount apart
 * from an unknown one and applying a captured override only when the period's NOMINA is not taken
 * from XML.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Resolución de ISR de nómina: disponible frente a desconocido son hechos distintos.
/// </summary>
public static class PreloadPayrollSplit
{
    public const string SalaryField = "PayrollSalaryIsr";
    public const string AssimilatedField = "PayrollAssimilatedIsr";

    /// <summary>
    /// The month is compared without the year, and undated rows are always included.
    /// </summary>
    public static PreloadPayroll[] Rows(PreloadPaper paper, int month) => paper.Payroll.Where(p => p.Date is not { } day || day.Month == month).ToArray();

    public static decimal? Original(IEnumerable<PreloadPayroll> rows, string group)
    {
        var source = rows.Where(p => p.Group == group).ToArray();
        // A null result means the group has no rows at all, which is distinct from a zero sum.
        return source.Length == 0 ? null : PreloadPaper.Sum(source.Select(p => p.Isr), false);
    }

    public static decimal? Effective(IEnumerable<PreloadPayroll> rows, string group, PreloadPeriodCapture period, out string origin)
    {
        var original = Original(rows, group);
        var field = group == "Salarios" ? SalaryField : AssimilatedField;
        // When NOMINA comes from XML, the manual field and the no-apply mark are ignored and the
        // XML sum is used.
        if (!period.IsXml("NOMINA"))
        {
            if (period.NoApply.Contains(field)) { origin = "No aplica declarado; XML original conservado"; return 0m; }
            if (period.Fields.TryGetValue(field, out var raw) && !string.IsNullOrWhiteSpace(raw))
            {
                // Only digits and a decimal point parse, so "1234.50" is accepted while
                // "1,234.50", "-5" or a trailing space give null with an invalid-capture origin.
                if (decimal.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= 0)
                {
                    origin = "Reemplazo manual; XML original conservado";
                    return value;
                }
                origin = "Captura inválida; revisar importe";
                return null;
            }
        }
        origin = original is null ? "Sin CFDI del grupo; importe desconocido" : "ISR 002 en CFDI de nómina";
        return original;
    }

    /// <summary>
    /// Rows with an unknown ISR are included; only a known zero excludes them.
    /// </summary>
    public static string[] Ids(IEnumerable<PreloadPayroll> rows, string group) => [.. rows.Where(p => p.Group == group && p.Isr is not 0).Select(p => p.Uuid).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase)];
}
