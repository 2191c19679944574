/*
 * Builds 6.1.2 cross-check rows from the cash records of a Pf612Paper, using only records whose
 * Source starts with "REP". Payments groups those records by period, direction and both
 * currencies. Taxes first expands each record into its tax lines, then groups by period,
 * direction, tax, kind, factor and rate. In both, an entry whose data is complete is summed and
 * counted, the rest of its group is counted as pending, and the UUIDs are listed. The two methods
 * read paper.Cash separately and share no state.
 */
using System.Linq;

namespace ControlCfdiFiscal.Core.PfGeneral;

/// <summary>
/// Renglón de 6.1.2 de pagos por complemento: importes vinculados,
/// pendientes y los UUID relacionados de los pagos.
/// </summary>
public sealed record Pf612PaymentCross(
    string Period,
    string Direction,
    string CurrencyDr,
    string CurrencyP,
    int Linked,
    int Pending,
    decimal? PaidDr,
    decimal? PaidMxn,
    string Uuids);

/// <summary>
/// One row of payment taxes for a group, with MXN totals of the complete lines and the number of
/// pending ones.
/// </summary>
public sealed record Pf612TaxCross(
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

public static class Pf612Cross
{
    /// <summary>
    /// Pagos del 6.1.2 agrupados por periodo, sentido y moneda.
    /// Sólo se suman los pagos con vínculo válido e importes completos;
    /// los demás se cuentan como pendientes.
    /// </summary>
    public static Pf612PaymentCross[] Payments(Pf612Paper paper)
    {
        return paper.Cash
            .Where(r => r.Source.StartsWith("REP"))
            .GroupBy(r => (r.Period, r.Direction, r.CurrencyDr, r.CurrencyP))
            .Select(g =>
            {
                // An entry is complete only with a valid link and both paid amounts. For example,
                // 3 records with one missing PaidMxn give Linked 2 and Pending 1.
                var complete = g.Where(r => r.LinkValid
                    && r.PaidDr.HasValue
                    && r.PaidMxn.HasValue).ToArray();

                // Lists every record in the group, pending ones too, with both UUIDs joined by
                // spaces and no repeats.
                var uuids = string.Join(" ", g
                    .SelectMany(r => new[] { r.InvoiceUuid, r.SourceUuid })
                    .Distinct());

                // The sums are null rather than 0 when nothing is complete, so a group that is all
                // pending shows no amount.
                return new Pf612PaymentCross(
                    g.Key.Period,
                    g.Key.Direction,
                    g.Key.CurrencyDr,
                    g.Key.CurrencyP,
                    complete.Length,
                    g.Count() - complete.Length,
                    complete.Length == 0
                        ? null
                        : complete.Sum(r => r.PaidDr),
                    complete.Length == 0
                        ? null
                        : complete.Sum(r => r.PaidMxn),
                    uuids);
            })
            .ToArray();
    }

    /// <summary>
    /// Impuestos de los pagos agrupados por periodo, sentido,
    /// impuesto, tipo, factor y tasa.
    /// </summary>
    public static Pf612TaxCross[] Taxes(Pf612Paper paper)
    {
        // Each record adds one entry per tax line. A record with no taxes adds nothing, and one
        // payment can fall into several groups.
        return paper.Cash
            .Where(r => r.Source.StartsWith("REP"))
            .SelectMany(r => r.Taxes.Select(t =>
                new
                {
                    r.Period,
                    r.Direction,
                    r.SourceUuid,
                    r.InvoiceUuid,
                    r.LinkValid,
                    Tax = t
                }))
            .GroupBy(r => (r.Period, r.Direction, r.Tax.Tax, r.Tax.Kind,
                r.Tax.Factor, r.Tax.Rate))
            .Select(g =>
            {
                // Exempt lines need only BaseMxn, since they may carry no amount.
                var complete = g.Where(r => r.LinkValid
                    && r.Tax.BaseMxn.HasValue
                    && (r.Tax.AmountMxn.HasValue
                        || r.Tax.Factor == "Exento")).ToArray();

                // AmountMxn stays null for "Exento" groups even when entries are complete. Pending
                // counts tax lines, not payments.
                return new Pf612TaxCross(
                    g.Key.Period,
                    g.Key.Direction,
                    g.Key.Tax,
                    g.Key.Kind,
                    g.Key.Factor,
                    g.Key.Rate,
                    complete.Length == 0 ? null : complete.Sum(r => r.Tax.BaseMxn),
                    complete.Length == 0 || g.Key.Factor == "Exento"
                        ? null
                        : complete.Sum(r => r.Tax.AmountMxn),
                    g.Count() - complete.Length,
                    string.Join(" ", g.SelectMany(
                        r => new[] { r.SourceUuid, r.InvoiceUuid }).Distinct()));
            })
            .ToArray();
    }
}
