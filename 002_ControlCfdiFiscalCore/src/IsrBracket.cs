/*
 * Holds one bracket row: lower limit, optional upper limit, fixed amount, percent.
 */
namespace ControlCfdiFiscal.Core;

public sealed record IsrBracket(decimal Lower, decimal? Upper, decimal Fixed, decimal Percent);
