/*
 * Declares three decision states; ConfirmadaDocumentalmente, listed first, is the default value.
 */
namespace ControlCfdiFiscal.Core;

public enum ManualRepDecisionState
{
    ConfirmadaDocumentalmente,
    RequiereRevision,
    Anulada
}
