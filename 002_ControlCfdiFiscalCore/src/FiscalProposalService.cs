/*
 * Declares three states of a fiscal proposal and six proposed tax treatments.
 */
namespace ControlCfdiFiscal.Core;

public enum FiscalProposalState
{
    PendienteDeRevisionFiscal,
    EvidenciaCambiada,
    Anulada
}

public enum ProposedFiscalTreatment
{
    IngresoIsr,
    DeduccionIsr,
    IvaTrasladado,
    IvaAcreditable,
    NoIncluir,
    IvaRetenido
}
