/*
 * Two positional records: a cash row holding identifiers, a period, nullable amounts and a tax
 * list, and a paper pairing a Pm601Paper with those rows and notice strings.
 */
namespace ControlCfdiFiscal.Core.Resico;

/// <summary>
/// RelatedSourceUuids defaults to null when omitted, so readers must check for null rather than
/// expect an empty list.
/// </summary>
public sealed record ResicoCashRow(
    string Key,
    string SourceUuid,
    string? InvoiceUuid,
    string Source,
    string Direction,
    string Period,
    DateTime? Date,
    string? CurrencyP,
    string? CurrencyDr,
    decimal? PaidDr,
    decimal? PaidMxn,
    decimal? NetBasisMxn,
    string? Installment,
    decimal? Previous,
    decimal? Remaining,
    decimal? ExchangeRate,
    decimal? Equivalence,
    IReadOnlyList<ResicoCashTax> Taxes,
    bool LinkValid,
    bool IsrBasisProposal,
    bool VatDataComplete,
    string Status,
    IReadOnlyList<string>? RelatedSourceUuids = null);

/// <summary>
/// Record equality compares these lists with their own Equals, which for common list types is by
/// reference, not by contents.
/// </summary>
public sealed record ResicoPaper(
    Pm601Paper Current,
    IReadOnlyList<ResicoCashRow> Cash,
    IReadOnlyList<string> Notices);
