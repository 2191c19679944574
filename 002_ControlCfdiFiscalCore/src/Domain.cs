/*
 * Immutable records for a proposed fiscal treatment of a cash-flow item, its voiding or
 * invalidation by proposal id, and a view pairing it with a state and detail.
 */
namespace ControlCfdiFiscal.Core;

public sealed record FiscalProposal(
    Guid Id,
    string Regime,
    TaxpayerProfile SourceProfile,
    DocumentaryCashFlowItem Source,
    string SourceContextSha256,
    string InvoiceSha256,
    string RepSha256,
    ProposedFiscalTreatment Treatment,
    string Reason,
    string Actor,
    DateTimeOffset RecordedUtc)
{
    /// <summary>
    /// Fixed at false for every proposal, so no proposal reports itself ready for tax calculation.
    /// </summary>
    public bool ReadyForTaxCalculation => false;
}

public sealed record FiscalProposalVoid(Guid ProposalId, string Reason, string Actor, DateTimeOffset RecordedUtc);

public sealed record FiscalProposalInvalidation(Guid ProposalId, string Reason, DateTimeOffset RecordedUtc);

public sealed record FiscalProposalView(FiscalProposal Proposal, FiscalProposalState State, string Detail);
