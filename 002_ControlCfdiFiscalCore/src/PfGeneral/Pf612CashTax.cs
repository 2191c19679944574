/*
 * Holds one cash-tax row, where the rate, base and amount may be absent.
 */
namespace ControlCfdiFiscal.Core.PfGeneral;
public sealed record Pf612CashTax(string Kind,string Tax,string Factor,decimal? Rate,decimal? BaseMxn,decimal? AmountMxn);
