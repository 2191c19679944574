namespace ControlCfdiFiscal.Core;

/// <summary>
/// The rental income candidates read from a taxpayer's dossier for one period, with the context
/// hashes that tie a later capture to the exact documents it was made from.
/// </summary>
public sealed record RentalLinkedIncomeSelection(TaxpayerProfile Profile, string ContextSha256, string SourceContextSha256,
    IReadOnlyList<RentalLinkedIncomeCandidate> Candidates, IReadOnlyList<string> Notices, RentalIncomeSelectionCoverage Coverage)
{
    public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>One confirmed REP payment of a rental invoice, with the invoice's amounts.</summary>
public sealed record RentalLinkedIncomeCandidate(Guid DecisionId, Guid EvidenceId, string InvoiceUuid, string RepUuid, int PaymentNumber,
    string Installment, DateTime PaymentDate, decimal DocumentedAmount, decimal InvoiceSubtotal, decimal InvoiceVat,
    decimal InvoiceWithheldIsr, decimal InvoiceWithheldVat);

/// <summary>The amounts the user assigns to one candidate.</summary>
public sealed record RentalLinkedIncomeRowInput(Guid DecisionId, decimal IncomeWithoutVat, decimal VatTransferred, decimal WithheldIsr,
    decimal VatWithheld, string PropertyReference, string Reason);

public sealed record RentalLinkedIncomeResult(RentalLinkedIncomeSelection Selection, IReadOnlyList<RentalLinkedIncomeRowInput> Rows,
    RentalIsrWorkingPaperInput Input, string Statement);
