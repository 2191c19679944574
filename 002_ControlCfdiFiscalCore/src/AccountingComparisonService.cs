/*
 * Declares eleven states an accounting comparison can end in and four roles a piece of evidence
 * can have.
 */
namespace ControlCfdiFiscal.Core;

public enum AccountingComparisonState
{
    MissingEvidence,
    AmbiguousEvidence,
    ScopeMismatch,
    MissingAmount,
    UnconfirmedCapture,
    DependenciesPending,
    SourceChanged,
    SameSource,
    AmountOutOfRange,
    CapturedAmountsMatch,
    CapturedAmountsDiffer
}

public enum AccountingEvidenceRole
{
    WorkingPaper,
    FiledDeclaration,
    ProofPdf, SourceDocument
}
