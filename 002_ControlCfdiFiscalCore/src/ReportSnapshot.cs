namespace ControlCfdiFiscal.Core;
/// <summary>
/// Entradas separadas de la simulación asistida de ISR de arrendamiento.
/// </summary>
public sealed record RentalIsrWorkingPaperInput(
    AssistedRentalIsrInput TaxInput,
    RentalDeductionMethod Method,
    decimal? ReviewedPredial,
    bool ExerciseChoiceReviewed,
    bool PredialPeriodReviewed);

/// <summary>Resultado guardado de la simulación asistida de ISR de arrendamiento.</summary>
public sealed record RentalIsrWorkingPaperResult(
    AssistedRentalIsrInput CalculationInput,
    decimal OptionalDeductionExact,
    decimal OptionalDeduction,
    decimal Predial,
    AssistedRentalIsrResult Tax)
{
    /// <summary>El cálculo es asistido y no presenta respuesta fiscal definitiva.</summary>
    public bool ReadyForDeclaration => false;
    /// <summary>
    /// Always false: this saved result is never treated as tied to a dossier.
    /// </summary>
    public bool ConnectedToDossier => false;
}
