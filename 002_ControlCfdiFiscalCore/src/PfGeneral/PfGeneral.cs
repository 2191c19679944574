/*
 * Immutable records carry cash rows and bundle them with a Pm601Paper and notice strings into one
 * paper; no behaviour lives here.
 */
using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.Core.PfGeneral;

/// <summary>
/// Amounts are nullable, so a missing value stays distinct from zero, and RelatedSourceUuids may be
/// omitted, leaving null.
/// </summary>
public sealed record Pf612CashRow(
    string Key,
    string SourceUuid,
    string? InvoiceUuid,
    string Source,
    string Direction,
    string? Period,
    DateTime? Date,
    string CurrencyP,
    string CurrencyDr,
    decimal? PaidDr,
    decimal? PaidMxn,
    decimal? NetBasisMxn,
    string Installment,
    decimal? Previous,
    decimal? Remaining,
    decimal? ExchangeRate,
    decimal? Equivalence,
    IReadOnlyList<Pf612CashTax> Taxes,
    bool LinkValid,
    bool IsrBasisProposal,
    bool VatDataComplete,
    string Status,
    IReadOnlyList<string>? RelatedSourceUuids = null)
{
}

/// <summary>
/// Record equality compares these list members by reference, not by content.
/// </summary>
public sealed record Pf612Paper(
    Pm601Paper Current,
    IReadOnlyList<Pf612CashRow> Cash,
    IReadOnlyList<string> Notices)
{
}
