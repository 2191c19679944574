namespace ControlCfdiFiscal.Core;

/// <summary>
/// Periodo de revisión de una obligación con su referencia. Solo circunscribe el flujo; no implica
/// aprobación ni cálculo.
/// </summary>
public sealed record FiscalReviewWindow(string Obligation, DateOnly From, DateOnly Through, string Reference);

/// <summary>Requisito documental derivado para evidencia revisable; no implica aprobación.</summary>
public sealed record FiscalReviewRequirement(string Code, string Instruction, string Reference)
{
 /// <summary>
 /// Constant state: this record never changes to approved, since nothing here approves or
 /// calculates.
 /// </summary>
 public string State=>"Pendiente de revisión";
}
