/*
 * Summarizes the cash rows of a paper whose Source starts with "REP" into per-group cross totals.
 * Payments are grouped by period, direction and both currencies, while taxes are first flattened
 * to one entry per tax line. Within each group, qualifying rows are counted and summed, the rest
 * are counted as pending. Each group also carries a space-joined list of distinct UUIDs.
 */
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core.Resico;

// Cruces inferidos: se agrupan los renglones del REP por compatibilidad estructural.
public sealed record ResicoPaymentCross(
    string Period,
    string Direction,
    string CurrencyDr,
    string CurrencyP,
    int Linked,
    int Pending,
    decimal? PaidDr,
    decimal? PaidMxn,
    string Uuids);

public sealed record ResicoTaxCross(
    string Period,
    string Direction,
    string Tax,
    string Kind,
    string Factor,
    decimal? Rate,
    decimal? BaseMxn,
    decimal? AmountMxn,
    int Pending,
    string Uuids);

public static class ResicoCross
{
    public static ResicoPaymentCross[] Payments(ResicoPaper paper) => paper.Cash
        .Where(r => r.Source.StartsWith("REP"))
        .GroupBy(r => (r.Period, r.Direction, r.CurrencyDr, r.CurrencyP))
        .Select(g =>
        {
            // Linked rows need LinkValid plus both amounts, and sums stay null instead of zero
            // when none qualify. For example, three rows with one missing PaidMxn give Linked 2
            // and Pending 1.
            var l = g.Where(r => r.LinkValid && r.PaidDr.HasValue && r.PaidMxn.HasValue).ToArray();
            return new ResicoPaymentCross(
                g.Key.Period, g.Key.Direction, g.Key.CurrencyDr, g.Key.CurrencyP,
                l.Length, g.Count() - l.Length,
                l.Length > 0 ? l.Sum(r => r.PaidDr) : null,
                l.Length > 0 ? l.Sum(r => r.PaidMxn) : null,
                string.Join(" ", g.SelectMany(r => new[] { r.InvoiceUuid, r.SourceUuid }).Distinct()));
        })
        .ToArray();

    public static ResicoTaxCross[] Taxes(ResicoPaper paper) => paper.Cash
        .Where(r => r.Source.StartsWith("REP"))
        .SelectMany(r => r.Taxes.Select(t => new { r.Period, r.Direction, r.SourceUuid, r.InvoiceUuid, r.LinkValid, Tax = t }))
        .GroupBy(r => (r.Period, r.Direction, r.Tax.Tax, r.Tax.Kind, r.Tax.Factor, r.Tax.Rate))
        .Select(g =>
        {
            // Exento lines qualify without AmountMxn. The amount total is left null for Exento
            // groups, so only the base is summed.
            var l = g.Where(r => r.LinkValid && r.Tax.BaseMxn.HasValue && (r.Tax.AmountMxn.HasValue || r.Tax.Factor == "Exento")).ToArray();
            return new ResicoTaxCross(
                g.Key.Period, g.Key.Direction, g.Key.Tax, g.Key.Kind, g.Key.Factor, g.Key.Rate,
                l.Length > 0 ? l.Sum(r => r.Tax.BaseMxn) : null,
                l.Length > 0 && g.Key.Factor != "Exento" ? l.Sum(r => r.Tax.AmountMxn) : null,
                g.Count() - l.Length,
                string.Join(" ", g.SelectMany(r => new[] { r.SourceUuid, r.InvoiceUuid }).Distinct()));
        })
        .ToArray();
}
