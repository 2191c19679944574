/*
 * Rejects batch periods that start before July 2017 with a Spanish explanation, and returns null
 * when the start date can be read.
 */
namespace ControlCfdiFiscal.Services;

internal static class SatBatchPeriodNotice
{
    internal static readonly DateOnly FirstReadable = new(2017, 7, 1);
internal static string? Check(DateOnly from) =>
    from >= FirstReadable ? null :
        "El programa lee CFDI 3.3 y 4.0. Antes del 1 de julio de 2017 los CFDI eran versión 3.2 y no se pueden convertir a Excel. Elige un periodo a partir de julio de 2017; no se consultó al SAT.";
}
