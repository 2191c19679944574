/*
 * Immutable record holding a date range, a rate and a fraction flag.
 */
namespace ControlCfdiFiscal.ManualCalculators;
public sealed record LatePaymentPeriod(DateOnly Start, DateOnly End,
    decimal Rate, bool Fraction);
