/*
 * Chooses between reviewed actual and optional 35 percent rental deductions.
 */
namespace ControlCfdiFiscal.Core;

public enum RentalDeductionMethod
{
    ReviewedActual,
    Optional35Percent
}
