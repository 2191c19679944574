/*
 * Says whether rental income comes from ManualPueEvidence or a RepDecision.
 */
namespace ControlCfdiFiscal.Core;

public enum RentalIncomeSourceKind
{
    ManualPueEvidence,
    RepDecision
}
