/*
 * Builds the detail rows behind one preload profile figure from cash flows, payroll entries,
 * selected dossier documents, retention complements and, with no selection, every remaining
 * document. ProfileSourceRows runs these passes in that order, filtering each by key and by
 * selected UUIDs or the taxpayer period. A shared seen set stops later passes from repeating a
 * UUID already shown. When a field has a manual capture or a no-apply mark, the XML rows are
 * zeroed and one manual row carries the captured total.
 */
namespace ControlCfdiFiscal;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using static ConceptExcel601;
using ControlCfdiFiscal.Core.PreloadProfiles;

public sealed partial class PreloadAdditionalView : UserControl
{
    /// <summary>
    /// Returns null when there are no rows, when any row's VAT is incomplete, or when no non-exempt
    /// "Traslado" tax of code "002" exists, so a missing amount is never shown as zero.
    /// </summary>
    private static decimal? CashVatAmount(IEnumerable<PreloadCash> sources)
    {
        var rows = sources.ToArray();
        if (rows.Length == 0 || rows.Any(r => !r.VatComplete)) return null;
        var taxes = rows.SelectMany(r => r.Taxes).Where(t => t.Kind == "Traslado" && t.Code == "002" && t.Factor != "Exento")
            .Select(t => t.Amount).ToArray();
        return taxes.Length == 0 ? null : PreloadPaper.Sum(taxes, false);
    }
    /// <summary>
    /// Takes the first dossier document naming the taxpayer's RFC as issuer or receiver and returns
    /// the name on the taxpayer's side. Without data, context or a match it returns the placeholder
    /// text.
    /// </summary>
    private string ProfileCompanyName() => data != null && context != null
        ? data.Dossier.Documents.FirstOrDefault(x => x.Document.IssuerRfc == context.Taxpayer.Rfc || x.Document.ReceiverRfc == context.Taxpayer.Rfc)?
            .Document is { } c ? c.IssuerRfc == context.Taxpayer.Rfc ? c.IssuerName : c.ReceiverName : "Nombre no disponible"
        : "Nombre no disponible";
    /// <summary>
    /// A null selection switches to period filtering and adds the unselected documents. An empty
    /// key gives generic labels. A non-null field enables the manual override at the end.
    /// </summary>
    private Row[] ProfileSourceRows(IEnumerable<string>? selected, string key, string? field)
    {
        // Each payroll entry counts as one CFDI for PayrollCfdiCount.
        const int cfdiPerRow = 1;
        if (data == null || context == null) return [];
        // Blank IDs are dropped, but an empty non-null selection still filters, so every source
        // pass then yields nothing.
        var ids = selected?.Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Dossier lookup is by UUID ignoring case; ToDictionary throws if two documents share a
        // UUID.
        var docs = data.Dossier.Documents.ToDictionary(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        var rows = new List<Row>();
        // Collects every UUID already emitted, so the document and fallback passes skip them.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var displayMonth = context.Taxpayer.Month;
        foreach (var cash in paper?.Cash ?? [])
        {
            // The month window applies only with a selection and a non-empty key; unselected rows
            // are matched on the exact period below.
            if (ids != null && key.Length > 0)
            {
                var fromJanuary = (profile is PreloadProfile.ResicoPm or PreloadProfile.Pf612) && key is "IsrIncome" or "IsrDeductions";
                var vatKey = key.StartsWith("Vat", StringComparison.Ordinal) || key == "CashVat";
                var quarterly = profile == PreloadProfile.Rental606 && capture?.Period(displayMonth).Choices
                    .GetValueOrDefault(vatKey ? "VatFrequency" : "RentalFrequency") == "Trimestral";
                // Start month of the window. The ISR income and deduction keys under RESICO P.M. or 612
                // accumulate from January. A quarterly Arrendamiento takes the quarter start, e.g.
                // month 8 gives (7 / 3) * 3 + 1 = 7. Otherwise only the display month is used.
                var first = fromJanuary ? 1 : quarterly ? (displayMonth - 1) / 3 * 3 + 1 : displayMonth;
                // Cash periods are read as a year, a dash and the month after the fifth character.
                // With display month 8 and a quarterly window starting at 7, months 7 and 8 pass
                // and 6 or 9 are skipped. An unparsable month is skipped.
                if (!int.TryParse(cash.Period.AsSpan(5), out var periodMonth)
                    || periodMonth < first
                    || periodMonth > displayMonth)
                    continue;
                if (!cash.Period.StartsWith($"{context.Taxpayer.Year}-", StringComparison.Ordinal)) continue;
            }
            // Each key family keeps only one direction. Input VAT also needs a VAT-candidate
            // received payment.
            if ((key == "VatInput" || key == "VatPaidBasis16")
                && (cash.Direction != "Recibido" || cash.VatCandidate != true))
                continue;
            if ((key == "VatOutput" || key == "VatBasis16")
                && cash.Direction != "Emitido")
                continue;
            if ((key == "IsrIncome" || key == "IsrHeld" || key == "VatClientRetention")
                && cash.Direction != "Emitido")
                continue;
            if (key == "IsrDeductions" && cash.Direction != "Recibido")
                continue;
            // CashVat applies its own quarter window from the VAT frequency, whether or not there
            // is a selection, and keeps only received payments with payment form "01".
            if (key == "CashVat")
            {
                var first = profile == PreloadProfile.Rental606 && capture?.Period(displayMonth).Choices
                    .GetValueOrDefault("VatFrequency") == "Trimestral"
                    ? (displayMonth - 1) / 3 * 3 + 1
                    : displayMonth;
                if (cash.Direction != "Recibido" || cash.PaymentForm != "01"
                    || !int.TryParse(cash.Period.AsSpan(5), out var periodMonth)
                    || periodMonth < first
                    || periodMonth > displayMonth)
                    continue;
            }
            // A cash row matches a selection through either its source or its invoice UUID.
            if (ids != null && !ids.Contains(cash.SourceUuid) && !ids.Contains(cash.InvoiceUuid)) continue;
            if (ids == null && cash.Period != context.Taxpayer.Period) continue;
            // The invoice UUID is looked up first and the source UUID second; cash with neither in
            // the dossier is dropped.
            if (!docs.TryGetValue(cash.InvoiceUuid, out var kv) && !docs.TryGetValue(cash.SourceUuid, out kv)) continue;
            var c = kv.Document;
            var name = cash.Direction == "Emitido" ? c.ReceiverName : c.IssuerName;
            var rfc = cash.Direction == "Emitido" ? c.ReceiverRfc : c.IssuerRfc;
            // An invalid link gives a null amount. VatBasis16 and VatOutput fall back to 0 when
            // VAT is complete but no 16% transfer lines exist; the input-side keys stay null
            // instead.
            decimal? value = cash.LinkValid
                ? key switch
                {
                    "IsrIncome" or "IsrHeld" => new MetricContext { key = key }.Amount(cash),
                    "IvaEstimated" => CashVatAmount([cash]),
                    "VatBasis16" or "VatOutput" => PreloadPaper.Sum(cash.Taxes.Where(PreloadFilters.IsVat16Transfer).Select(PreloadFilters.Basis), false) ?? (cash.VatComplete ? (decimal?)0 : null),
                    "VatEstimated" => CashVatAmount([cash]),
                    "VatPaidBasis16" or "VatInput" => PreloadPaper.Sum(cash.Taxes.Where(PreloadFilters.IsVat16Transfer).Select(PreloadFilters.Basis), false),
                    "VatTransferred" => CashVatAmount([cash]),
                    "CashVat" => CashVatAmount([cash]),
                    _ => cash.PaidMxn
                }
                : null;
            // The same value fills the original and effective columns. REP-sourced payments take
            // the payment form from the cash entry, and others take it from the invoice.
            rows.Add(new(name, rfc, cash.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", cash.Direction,
                c.Type, key.Length == 0 ? "Flujo documental" : key, "MXN", value, null, value,
                c.PaymentMethod, cash.Source.StartsWith("REP", StringComparison.Ordinal) ? cash.PaymentForm : c.PaymentForm,
                $"{cash.Source}; {cash.Status}", kv.FileName, cash.SourceUuid));
            // Both UUIDs are marked, so neither the payment nor its invoice reappears as a bare
            // document.
            seen.Add(cash.SourceUuid);
            seen.Add(cash.InvoiceUuid);
        }
        foreach (var e in paper?.Payroll ?? [])
        {
            if (ids != null && !ids.Contains(e.Uuid)) continue;
            // Without a selection, payroll is matched on the date's month only, not its year.
            if (ids == null && e.Date?.Month != displayMonth) continue;
            if ((key is "PayrollWorkers" or "PayrollCfdiCount" or "PayrollGross" or "PayrollExemptConsidered" or "PayrollPay")
                && !PreloadPayrollSources.Relevant(e, key))
                continue;
            if (!docs.TryGetValue(e.Uuid, out var n)) continue;
            // PayrollWorkers rows carry no amount. Pay and ISR keys take the withheld ISR, and
            // unlisted keys take the taxed part.
            var value = key switch
            {
                "PayrollCfdiCount" => (decimal?)cfdiPerRow,
                "PayrollWorkers" => null,
                "PayrollGross" => e.Taxed + e.Exempt,
                "PayrollExemptConsidered" => e.Exempt,
                "PayrollPay" or "NOMINA" or "PayrollSalaryIsr" or "PayrollAssimilatedIsr" => e.Isr,
                _ => e.Taxed
            };
            rows.Add(new(e.Name, e.Worker, e.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", "Emitido", "N",
                key.Length == 0 ? "Nomina" : key, "MXN", value, null, value, "", "", $"CFDI N; {e.Status}",
                n.FileName, e.Uuid));
            seen.Add(e.Uuid);
        }
        // Selected documents with no cash or payroll flow are still listed. They show the subtotal
        // as original but no effective amount, so they do not add to the total.
        if (ids != null)
            foreach (var doc in data.Dossier.Documents.Where(x => ids.Contains(x.Document.Uuid) && !seen.Contains(x.Document.Uuid)))
            {
                var d = doc.Document;
                var direction = d.IssuerRfc == context.Taxpayer.Rfc ? "Emitido" : "Recibido";
                rows.Add(new(direction == "Emitido" ? d.ReceiverName : d.IssuerName,
                    direction == "Emitido" ? d.ReceiverRfc : d.IssuerRfc,
                    d.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), direction, d.Type,
                    key.Length == 0 ? "Documento XML" : key, d.Currency, d.Subtotal, null, null,
                    d.PaymentMethod, d.PaymentForm, "Factura/soporte sin flujo confirmado; no se convierte en cobro o pago",
                    doc.FileName, d.Uuid));
                seen.Add(d.Uuid);
            }
        // Only retention complements received by the taxpayer are considered.
        foreach (var item in data.Retentions.Where(x => x.Document.ReceiverRfc == context.Taxpayer.Rfc))
        {
            var r = item.Document;
            // A retention is kept when its own UUID or any related UUID is selected.
            if (ids != null && !ids.Contains(r.Uuid) && !item.Relations.Any(x => x.Uuid != null && ids.Contains(x.Uuid)) && !ids.Contains(r.Uuid)) continue;
            // Without a selection, the period must start with the year and two-digit month, for
            // example year then "-08" for month 8. Periods of two characters or fewer are skipped.
            if (ids == null && r.Period.Length <= 2) continue;
            if (ids == null && !r.Period.StartsWith($"{context.Taxpayer.Year}-{displayMonth:00}", StringComparison.Ordinal)) continue;
            var value = key switch
            {
                "IsrHeld" or "PlatformActualHeld" => r.WithheldIsr,
                "VatClientRetention" or "PlatformHeldVat" => r.WithheldVat,
                "VatOutput" or "PlatformOutputVat" => r.OutputVat,
                _ => r.GrossComplement
            };
            rows.Add(new("Nombre no disponible", r.IssuerRfc, r.Period, "Recibido", "Retenciones",
                key.Length == 0 ? "Complemento de retenciones" : key, "MXN", value, null, value, "", "", "Complemento plataformas; fuente separada de CFDI I", r.FileName, r.Uuid));
            seen.Add(r.Uuid);
        }
        // The unselected view adds every dossier document not yet shown, labelled as having no
        // confirmed flow.
        if (ids == null)
            foreach (var kv in data.Dossier.Documents.Where(x => !seen.Contains(x.Document.Uuid)))
            {
                var c = kv.Document;
                var direction = c.IssuerRfc == context.Taxpayer.Rfc ? "Emitido" : "Recibido";
                rows.Add(new(direction == "Emitido" ? c.ReceiverName : c.IssuerName,
                    direction == "Emitido" ? c.ReceiverRfc : c.IssuerRfc,
                    c.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), direction, c.Type,
                    "Documento XML", c.Currency, c.Subtotal, null, null,
                    c.PaymentMethod, c.PaymentForm, "Sin flujo confirmado", kv.FileName, c.Uuid));
            }
        // The override runs only when the field's concept is not taken from XML.
        var period = capture?.Period(displayMonth);
        if (field != null && period is not null && !period.IsXml(PreloadCaptureWorkflow.FieldConcept(field)))
        {
            if (period.NoApply.Contains(field) || (period.Fields.TryGetValue(field, out var manual)
                && !string.IsNullOrWhiteSpace(manual)))
            {
                // Parsed with invariant culture. A no-apply mark without a stored value leaves
                // manualValue null.
                decimal? manualValue = decimal.TryParse(period.Fields.GetValueOrDefault(field),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                    out var parsed) ? parsed : null;
                // Only rows with an effective value count. If any of them lacks an original, no
                // original total is formed. For originals 100 and 50 and a manual 200, the
                // adjustment is 200 - 150 = 50.
                var originals = rows.Where(x => x.Efectivo.HasValue).Select(x => x.Original).ToArray();
                decimal? original = originals.Length != 0 && !originals.Any(x => !x.HasValue)
                    ? originals.Sum(x => x!.Value)
                    : null;
                // Zeroing the source rows keeps the manual row as the only effective amount, so
                // the total is not counted twice.
                for (var i = 0; i < rows.Count; i++)
                    rows[i] = rows[i] with { Efectivo = 0 };
                // The manual row keeps the captured value as effective and the difference from the
                // XML originals as its adjustment.
                rows.Add(new(ProfileCompanyName(), context.Taxpayer.Rfc, "", "Manual", "",
                    period.NoApply.Contains(field) ? "No aplica (0) - ajuste manual" : $"Captura manual: {field}",
                    "MXN",
                    null,
                    original.HasValue ? manualValue - original : manualValue,
                    manualValue, "", "", "Sin CFDI; original conservado", "", ""));
            }
        }
        // The rows keep pass order: cash, payroll, selected documents, retentions, remaining
        // documents, then the manual row.
        return rows.ToArray();
    }
}
