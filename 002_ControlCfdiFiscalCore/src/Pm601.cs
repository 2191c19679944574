/*
 * Two immutable records carry PM601 results: per-obligation amounts with formula and pending
 * notes, and a full result grouping them with rules, total payable and warnings.
 */
namespace ControlCfdiFiscal.Core;

public sealed record Pm601ObligationResult(
    string Codigo,
    string Obligacion,
    string Estado,
    decimal? Base,
    decimal? Impuesto,
    decimal? Acreditamientos,
    decimal? Pago,
    decimal? SaldoFavor,
    string Formula,
    string Pendientes,
    decimal? PropuestaPago = null);

/// <summary>
/// ReadyForDeclaration defaults to false unless a caller passes true.
/// </summary>
public sealed record Pm601FullResult(
    string Rules,
    IReadOnlyList<Pm601ObligationResult> Obligations,
    decimal? TotalPayable,
    IReadOnlyList<string> Warnings,
    bool ReadyForDeclaration = false);
