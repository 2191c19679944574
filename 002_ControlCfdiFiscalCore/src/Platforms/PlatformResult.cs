using System.Linq;
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Platforms;

// Contrato común de plataforma. Modelo neutro: NUNCA referencia a ningún motor real
public sealed record PlatformResult(
    string Rfc,
    string Period,
    string RuleVersion,
    IReadOnlyList<PlatformObligationResult> Obligations,
    IReadOnlyList<string> Warnings,
    Pf612Arithmetic MixedArithmetic)
{
    // Total revisado: suma SOLO si todas las obligaciones revisadas trajeron total; si alguna
    // quedó vacía, el total queda null (guardrail de totales).
    public decimal? TotalReviewed =>
        Obligations.All(o => o.ReviewedPayable.HasValue)
            ? Obligations.Sum(o => o.ReviewedPayable!.Value)
            : null;

    // SIEMPRE false. Marca exclusiva del publicador interno del Coordinador;
    // los elementos de UI y los adaptadores nunca se "declaran ready".
    public bool ReadyForDeclaration => false;
}
