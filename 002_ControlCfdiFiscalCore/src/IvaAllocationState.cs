/*
 * Declares three allocation states; RegistradaSinAprobacionFiscal, listed first, is the default.
 */
namespace ControlCfdiFiscal.Core;

public enum IvaAllocationState
{
    RegistradaSinAprobacionFiscal,
    RequiereNuevaRevision,
    Anulada
}
