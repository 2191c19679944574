using System.Globalization;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Papel de trabajo mensual de ISR de arrendamiento: aplica el método de deducciones elegido para
/// el ejercicio y reutiliza el motor asistido mensual sin cambiar su aritmética.
/// </summary>
public static class RentalIsrWorkingPaper
{
    public const string Version = "PF-ARRENDAMIENTO-PAPEL-2026-v1";
    private const decimal MaxAmount = 1_000_000_000_000m;

    public static RentalIsrWorkingPaperResult Calculate(RentalIsrWorkingPaperInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.TaxInput);
        var tax = input.TaxInput;
        if (!Enum.IsDefined(input.Method))
            throw new ArgumentException("Elige el método de deducciones del ejercicio.");
        // The method is never chosen for the user: the exercise-wide choice must be confirmed
        // with either method.
        if (!input.ExerciseChoiceReviewed)
            throw new ArgumentException("Confirma que el método de deducciones corresponde al ejercicio y a todos los inmuebles aplicables.");
        if (input.Method == RentalDeductionMethod.ReviewedActual)
        {
            // The reviewed total already includes predial, so a separate predial would count it
            // twice. The engine receives the input unchanged.
            if (input.ReviewedPredial is not null)
                throw new ArgumentException("Con deducciones procedentes revisadas el predial va incluido en el total; deja vacío el predial adicional.");
            return new RentalIsrWorkingPaperResult(tax, 0, 0, 0, AssistedRentalIsrCalculator.Calculate(tax));
        }
        // Optional 35% (LISR 115): only the reviewed predial is added, never proven deductions.
        if (tax.ReviewedDeductions != 0)
            throw new ArgumentException("Con la opción del 35% deja vacías o en cero las deducciones comprobadas; sólo se suma el predial revisado.");
        // A missing predial is not zero: 0 must be entered and reviewed when none applies.
        if (input.ReviewedPredial is not { } predial || !input.PredialPeriodReviewed)
            throw new ArgumentException("Opción 35%: captura el predial atribuible al periodo (0 si no procede) y confirma su revisión.");
        if (predial < 0 || predial > MaxAmount || decimal.Round(predial, 2) != predial)
            throw new ArgumentException("Predial no negativo en MXN, hasta un billón y con máximo dos decimales.");
        // Income carries at most two decimals, so the exact 35% has at most four; it is rounded to
        // cents half away from zero, e.g. 10000.05 × 35% = 3500.0175 → 3500.02.
        var exact = tax.CollectedIncomeWithoutVat * 0.35m;
        var optional = decimal.Round(exact, 2, MidpointRounding.AwayFromZero);
        var calculationInput = tax with { ReviewedDeductions = optional + predial };
        return new RentalIsrWorkingPaperResult(calculationInput, exact, optional, predial, AssistedRentalIsrCalculator.Calculate(calculationInput));
    }

    public static string Describe(RentalIsrWorkingPaperInput input)
    {
        string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);
        var result = Calculate(input);
        var sw = new StringBuilder("PAPEL DE TRABAJO · ARRENDAMIENTO PF · MÉTODO DE DEDUCCIONES\n");
        if (input.Method == RentalDeductionMethod.ReviewedActual)
        {
            sw.AppendLine("Método del ejercicio: deducciones procedentes revisadas (LISR 115), incluido el predial; el total capturado se usa tal cual.");
            sw.AppendLine($"Deducciones revisadas del mes: {Money(result.CalculationInput.ReviewedDeductions)}. Este papel no determina su procedencia ni su comprobación.");
        }
        else
        {
            sw.AppendLine("Método del ejercicio: opción del 35% de los ingresos cobrados sin IVA más predial revisado (LISR 115; RLISR 196).");
            sw.AppendLine($"Deducción opcional 35%: importe exacto {result.OptionalDeductionExact.ToString("0.0000", CultureInfo.InvariantCulture)}; a centavos {Money(result.OptionalDeduction)}.");
            sw.AppendLine($"Predial revisado atribuible al periodo: {Money(result.Predial)}. No se repite el importe anual en cada mes ni se reparte sin revisión.");
            sw.AppendLine($"Deducciones del cálculo: {Money(result.OptionalDeduction)} + {Money(result.Predial)} = {Money(result.CalculationInput.ReviewedDeductions)}. No se combina con deducciones comprobadas.");
        }
        sw.AppendLine("Elección del método revisada expresamente para el ejercicio; no se elige el menor impuesto ni se verifican elecciones de otros meses.");
        sw.AppendLine($"Versión del papel: {Version}");
        sw.AppendLine();
        sw.Append(AssistedRentalIsrCalculator.Describe(result.CalculationInput));
        return sw.ToString();
    }
}
