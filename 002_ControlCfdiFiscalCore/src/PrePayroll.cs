/*
 * Immutable payroll row whose only required field is the UUID; every other value may be null.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>
/// As a positional record, two instances are equal when all twelve fields match by value.
/// </summary>
public sealed record PrePayroll(
    string Uuid,
    string? Trabajador,
    string? Nombre,
    string? Numero,
    DateTime? FechaPago,
    string? TipoRegimen,
    string? Grupo,
    decimal? Sueldos,
    decimal? Gravado,
    decimal? Exento,
    decimal? Isr,
    string? Estado);
