/*
 * Carries each intermediate figure of one rental tax calculation, from income down to the payable
 * amount and unapplied withholding.
 */
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Rental606;
public sealed record Rental606Arithmetic(decimal Income,decimal Deductions,decimal RawBasis,decimal Basis,Pf612Bracket? Band,decimal TaxExact,decimal TaxCents,decimal ActualWithheld,decimal Payable,decimal UnappliedRetention);
