namespace ControlCfdiFiscal.Core;

/// <summary>
/// Capturas declarativas de una estimación asistida PM-601 (F-58080).
/// No generan la sección de entero incopiable, PDF ni el envío electrónico con e.firma.
/// </summary>
/// <param name="Coefficient">Coeficiente de utilidad art. 14 LISR; capturas nulas = falta, no cero.</param>
/// <param name="NominalIncome">Ingresos, ventas de mostrador, de transporte u otros.</param>
/// <param name="Reductions">Patrimonio destinado al proceso o devoluciones que reducen.</param>
/// <param name="PreviousPayments">Pagos del mismo ejercicio en declaraciones anteriores.</param>
/// <param name="OwnIsrCredits">Retenciones o saldo a favor propio.</param>
/// <param name="Evidence">Captura de pantalla o estado fiscal local.</param>
public sealed record Pm601Inputs(
    decimal? Coefficient = null,
    decimal? NominalIncome = null,
    decimal? Reductions = null,
    decimal? PreviousPayments = null,
    decimal? OwnIsrCredits = null,
    string Evidence = "");

public sealed record Pm601Estimate(
    decimal? Utility,
    decimal? GrossIsr,
    decimal? Payment,
    string Status);

/// <summary>
/// Calcula estimaciones asistidas aplicando 30% a la utilidad de los ejercicios 2025 y 2026.
/// </summary>
public static class Pm601Rules
{
    public static Pm601Estimate Calculate(int year, Pm601Inputs input)
    {
        // La ausencia de cifra nunca se promueve a cero.

        if (new[] { input.Coefficient, input.NominalIncome, input.Reductions, input.PreviousPayments, input.OwnIsrCredits }.Any(v => v < 0m))
        {
            throw new ArgumentException("Las cifras fiscales capturadas no pueden ser negativas.");
        }

        if (year is not (2025 or 2026))
        {
            return new(null, null, null, "Reglas asistidas ordinarias para 2025/2026; sin cálculo para otro ejercicio.");
        }

        var values = new[] { input.Coefficient, input.NominalIncome, input.Reductions, input.PreviousPayments, input.OwnIsrCredits };
        // Missing evidence blocks the calculation just as a missing figure does; whitespace-only
        // text counts as missing.
        if (values.Any(v => v is null) || string.IsNullOrWhiteSpace(input.Evidence))
            return new(null, null, null, "Faltan capturas o sustento. Vacío no equivale a cero; no se calcula ISR propio.");

        // Example: income 1,000,000 × coefficient 0.2 = 200,000, less 50,000 reductions gives
        // 150,000 utility; reductions above the product floor it at 0 rather than going negative.
        var utility = Math.Max(0m, (input.NominalIncome!.Value * input.Coefficient!.Value) - input.Reductions!.Value);
        // Tax is rounded to cents with midpoint away from zero, so 0.005 becomes 0.01; the 30%
        // rate applies only to the floored utility.
        var gross = decimal.Round(utility * 0.30m, 2, MidpointRounding.AwayFromZero);
        // Previous payments and own credits can exceed the tax; the payment is floored at 0 and no
        // refund balance is reported.
        return new(utility, gross, Math.Max(0m, gross - input.PreviousPayments!.Value - input.OwnIsrCredits!.Value),
            "Estimación asistida art. 14 LISR, sujeta a revisión. No es impuesto definitivo ni declaración.");
    }
}
