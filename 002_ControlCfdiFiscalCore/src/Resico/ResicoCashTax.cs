/*
 * Immutable record for one tax line; its numeric fields are optional.
 */
namespace ControlCfdiFiscal.Core.Resico;
public sealed record ResicoCashTax(
 string Kind,
 string Tax,
 string? Factor,
 decimal? Rate,
 decimal? BaseMxn,
 decimal? AmountMxn);
