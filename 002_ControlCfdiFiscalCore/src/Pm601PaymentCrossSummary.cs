/*
 * Summarises a paper's payment rows and its REP-sourced tax rows by month, direction and currency,
 * with the tax fields added to the key for taxes. Each summary counts every row in a group but
 * sums MXN amounts only over rows that qualify. A row never qualifies when its invoice UUID or its
 * own UUID is in paper.Excluded. Pm601ReportTable separately keeps its own copies of the row
 * arrays it is given.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ControlCfdiFiscal.Core
{
    public sealed record Pm601PaymentCross(
        string Mes,
        string Sentido,
        string MonedaPago,
        string MonedaDocumento,
        int Relaciones,
        int Vinculadas,
        int Pendientes,
        decimal? ImpPagadoDocumentoVinculado,
        decimal? ImpPagadoMxnVinculado,
        string UuidFacturas,
        string UuidComplementos);

    public sealed record Pm601PaymentTaxCross(
        string Mes,
        string Sentido,
        string MonedaDocumento,
        string Impuesto,
        string Tipo,
        string Factor,
        decimal? Tasa,
        decimal? BaseMxnVinculada,
        decimal? ImpuestoMxnVinculado,
        int Pendientes,
        string UuidFacturas,
        string UuidComplementos);

    public static class Pm601PaymentCrossSummary
    {
        public static Pm601PaymentCross[] Payments(Pm601Paper paper)
        {
            // Any (InvoiceUuid, Installment) pair that appears more than once is kept out of every
            // group's sums. For example, two rows for installment 1 of the same invoice both end
            // up counted as pending.
            var repeated = paper.Payments
                .GroupBy(p => (p.InvoiceUuid, p.Installment))
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet();

            return paper.Payments
                .GroupBy(p => (p.Date.ToString("yyyy-MM"), p.Direction, p.PaymentCurrency, p.InvoiceCurrency))
                .Select(g =>
                {
                    // A payment qualifies only if its status starts with "Vinculado", both Paid
                    // and PaidMxn are set, its invoice/installment pair is unique, and neither
                    // UUID is excluded.
                    var solid = g.Where(p =>
                        p.Status.StartsWith("Vinculado", StringComparison.Ordinal) &&
                        p.Paid.HasValue &&
                        p.PaidMxn.HasValue &&
                        !repeated.Contains((p.InvoiceUuid, p.Installment)) &&
                        !paper.Excluded.Contains(p.InvoiceUuid) &&
                        !paper.Excluded.Contains(p.Uuid))
                        .ToArray();

                    // Pendientes is the group count minus the qualifying rows: 5 rows with 3
                    // qualifying gives 2. The sums are null, not zero, when nothing qualifies.
                    return new Pm601PaymentCross(
                        g.Key.Item1,
                        g.Key.Direction,
                        g.Key.PaymentCurrency,
                        g.Key.InvoiceCurrency,
                        g.Count(),
                        solid.Length,
                        g.Count() - solid.Length,
                        solid.Length == 0 ? null : solid.Sum(p => p.Paid),
                        solid.Length == 0 ? null : solid.Sum(p => p.PaidMxn),
                        string.Join(" ", g.Select(p => p.InvoiceUuid).Distinct()),
                        string.Join(" ", g.Select(p => p.Uuid).Distinct()));
                }).ToArray();
        }

        public static Pm601PaymentTaxCross[] Taxes(Pm601Paper paper)
        {
            return paper.Taxes
                .Where(t => t.Source.StartsWith("REP", StringComparison.Ordinal))
                .GroupBy(t => (t.Date.ToString("yyyy-MM"), t.Direction, t.Currency, t.Tax, t.Kind, t.Factor, t.Rate))
                .Select(g =>
                {
                    // Rows with the "Exento" factor need only BaseMxn because they carry no tax
                    // amount.
                    var solid = g.Where(t => t.BaseMxn.HasValue && (t.AmountMxn.HasValue || t.Factor == "Exento") &&
                        !paper.Excluded.Contains(t.InvoiceUuid) &&
                        !paper.Excluded.Contains(t.Uuid)).ToArray();
                    // For "Exento" groups the tax total is always null, even when rows qualify.
                    return new Pm601PaymentTaxCross(
                        g.Key.Item1,
                        g.Key.Direction,
                        g.Key.Currency,
                        g.Key.Tax,
                        g.Key.Kind,
                        g.Key.Factor,
                        g.Key.Rate,
                        solid.Length == 0 ? null : solid.Sum(t => t.BaseMxn),
                        solid.Length == 0 || g.Key.Factor == "Exento" ? null : solid.Sum(t => t.AmountMxn),
                        g.Count() - solid.Length,
                        string.Join(" ", g.Select(t => t.InvoiceUuid).Distinct()),
                        string.Join(" ", g.Select(t => t.Uuid).Distinct()));
                }).ToArray();
        }
    }

    public sealed class Pm601ReportTable
    {
        private readonly object[][] values;

        public Pm601ReportTable(string name, IEnumerable<object[]> rows)
        {
            // Each row array is copied, so later changes to the caller's arrays don't reach the
            // table. The element objects themselves are shared.
            values = rows.Select(r => r.ToArray()).ToArray();
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Returns new outer and inner arrays, so callers can't change the stored rows through the
        /// result.
        /// </summary>
        public object[][] CopyRows() => values.Select(r => r.ToArray()).ToArray();
    }
}
