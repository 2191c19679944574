/*
 * Fills the preload view's per-profile summary rows and concept footers from the loaded papers,
 * the calculated result and the manual capture for the taxpayer's month. RefreshProfileDetails
 * works out each row's amount, its linked UUID list, its source-button label and its editor or
 * label text, and ProfileVatBasis supplies the 16% VAT bases. PlatformRetentionsByMonth opens a
 * table of platform retention documents. Editor writes run inside the profileSyncing flag. In XML
 * mode computed amounts overwrite the editors; in capture mode saved field values take precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView : System.Windows.Controls.UserControl
{
    private void RefreshProfileDetails()
    {
        // With no rows built there is nothing to refresh, so the method returns before reading
        // papers or the result.
        if (profileRows.Count == 0) { return; }
        foreach (var row in profileRows.Values)
        {
            // Buttons beside an editor are enabled only when the view matches, it is not busy, and
            // the row has a field that is not XML-driven.
            if (row.Editor?.Parent is Panel p)
                foreach (var b in p.Children.OfType<Button>())
                    b.IsEnabled = Matches() && !IsBusy && row.Field is not null && !FieldIsXml(row.Field);
        }
        // fields stays null without a context or capture, so the later per-field lookups fall back
        // to an empty string.
        var fields = (context is null ? null : capture?.Period(context.Taxpayer.Month))?.Fields;
        var activeXml = ActiveXml;
        // In XML mode the default ID list holds received, VAT-candidate cash rows; otherwise it
        // holds issued rows. Each row adds both its source and invoice UUID, then duplicates are
        // removed.
        var uuids = paper?.Cash.Where(c => c.Direction == (activeXml ? "Recibido" : "Emitido") && (!activeXml || c.VatCandidate == true)).SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }).Distinct().ToArray() ?? [];
        var inputIds = paper?.Cash.Where(c => c.Direction == "Recibido" && c.VatCandidate == true).SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }).Distinct().ToArray() ?? [];
        // Only PUE-sourced cash payments with positive VAT feed the CashVat row, for both its
        // amount and its IDs.
        var cash = paper?.Cash.Where(c => c.Source.StartsWith("PUE", StringComparison.Ordinal) && PreloadFilters.IsCashPayment(c) && CashVatAmount([c]) > 0).ToArray() ?? [];
        var payroll = paper?.Payroll.Where(InMonth).ToArray() ?? [];
        foreach (var (key, row) in profileRows)
        {
            // The last metric with this key supplies the UUID list used below when no more
            // specific source applies.
            var metric = result?.Metrics.LastOrDefault(m => m.Code == key);
            var amount = ResultMetric(key);
            // Single needs exactly one ISR concept whenever a result exists.
            if (key == "IsrCaused") amount = result?.Concepts.Single(c => c.Code == "ISR").Caused;
            if (key is "IsrPay" or "VatPay" or "PayrollPay" or "VatFavor")
            {
                var code = key == "IsrPay" ? "ISR" : key == "PayrollPay" ? "NOMINA" : "IVA";
                var concept = result?.Concepts.Single(c => c.Code == code);
                // A payable row gets a value only when ConceptValue returns one. VatFavor then
                // shows the IVA concept's Favor instead, so an IVA concept with no presentable
                // value leaves both rows empty.
                amount = concept is not null && result is not null
                    ? ControlCfdiFiscal.Core.PreloadProfiles.PreloadBookPresentation.ConceptValue(result, concept) is not null
                        ? key == "VatFavor" ? concept.Favor : ControlCfdiFiscal.Core.PreloadProfiles.PreloadBookPresentation.ConceptValue(result, concept)
                        : null
                    : null;
            }
            // The Platform625 profile reads income and held ISR from the platform metrics instead
            // of the generic ones.
            if (key == "IsrIncome" && profile == ControlCfdiFiscal.Core.PreloadProfiles.PreloadProfile.Platform625)
                amount = ResultMetric("PlatformIncome");
            if (key == "IsrHeld" && profile == ControlCfdiFiscal.Core.PreloadProfiles.PreloadProfile.Platform625)
                amount = ResultMetric("PlatformActualHeld");
            if (key is "Ptu" or "Losses") amount = ResultMetric(key);
            if (key is "VatBasis16" or "VatPaidBasis16") amount = ProfileVatBasis(key == "VatPaidBasis16");
            if (key == "CashVat") amount = CashVatAmount(cash);
            // Payroll rows take IDs from the month's payroll documents. Other rows use the
            // metric's space-separated UUIDs or, without a metric, inputIds for VAT input rows and
            // uuids for the rest.
            row.Ids = key is "PayrollWorkers" or "PayrollCfdiCount" or "PayrollSalaryIsr" or "PayrollGross" or "PayrollExemptConsidered" or "PayrollPay" or "PayrollAssimilatedIsr" ? ControlCfdiFiscal.Core.PreloadProfiles.PreloadPayrollSources.Ids(payroll, key) : metric?.Uuids.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? (key is "VatInput" or "VatPaidBasis16" ? inputIds : uuids);
            // For Platform625 income and VAT rows, the period's retention UUIDs are placed ahead
            // of the existing IDs, with duplicates dropped.
            if (profile == ControlCfdiFiscal.Core.PreloadProfiles.PreloadProfile.Platform625 && (key is "IsrIncome" or "IsrHeld" or "VatBasis16" or "VatOutput" or "VatClientRetention"))
                row.Ids = (paper?.Retentions.Where(r => r.Document.Period == context!.Taxpayer.Period).Select(r => r.Document.Uuid).Concat(row.Ids).Distinct().ToArray() ?? row.Ids);
            // CashVat replaces any earlier IDs with the non-empty UUIDs of the filtered cash rows.
            if (key == "CashVat") row.Ids = cash.SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }).Where(id => id.Length > 0).Distinct().ToArray();
            if (row.Source is not null)
            {
                var source = ProfileSourceRows(row.Ids, key, row.Field);
                // UUIDs are counted case-insensitively with blanks skipped, so three rows sharing
                // two UUIDs read "Ver CFDI (2 UUID, 3 filas)".
                var uuidCount = source.Select(x => x.UUID).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                row.Source.Content = $"Ver CFDI ({uuidCount} UUID, {source.Length} filas)";
                row.Source.ToolTip = $"{uuidCount} CFDI cargados, {source.Length} filas; {source.Count(x => x.Sentido == "Manual")} capturas manuales";
                row.Source.IsEnabled = source.Length > 0;
            }
            // Counts print as whole numbers, and Rate prints as an es-MX percentage with two
            // decimals, so 0.16 shows as 16.00 with a percent sign. Everything else goes through
            // Money.
            var text = amount is null ? "Sin datos" : key is "PayrollWorkers" or "PayrollCfdiCount" ? amount.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : key == "Rate" ? amount.Value.ToString("P2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")) : Money(amount);
            if (row.Editor is not null)
            {
                // profileSyncing marks these writes as programmatic, and the finally block clears
                // it even if a write throws.
                profileSyncing = true;
                try
                {
                    row.Editor.IsReadOnly = row.Field is not null ? FieldIsXml(row.Field) : activeXml;
                    var fallback = row.Field is not null ? (fields?.GetValueOrDefault(row.Field) ?? "") : "";
                    // In capture mode a focused editor keeps what the user is typing. In XML mode
                    // the computed amount always replaces the text, and capture mode prefers the
                    // saved field over the amount.
                    if (!row.Editor.IsKeyboardFocusWithin || activeXml)
                        row.Editor.Text = activeXml ? (amount?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "") : fallback.Length > 0 ? fallback : amount?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    row.Editor.ToolTip = Tip(key is "PayrollSalaryIsr" or "PayrollAssimilatedIsr" ? PayrollComparison(key) : text + " · " + (activeXml ? "Estimación XML; capturas conservadas sin aplicar: " + fallback : "Captura manual separada de XML; referencia opcional"));
                }
                finally { profileSyncing = false; }
            }
            else
            {
                // Label-only rows mark the three payable totals as estimates in XML mode.
                row.Value.Text = text + (activeXml && key is "IsrPay" or "VatPay" or "PayrollPay" ? " · estimado" : "");
            }
        }
        foreach (var (code, foot) in profileFeet)
        {
            var concept = result?.Concepts.Single(x => x.Code == code);
            // Without a concept the footer asks for XML. Otherwise it shows the concept's state,
            // its pending items, and only those assumptions flagged as having no sources.
            foot.Text = concept is null ? "Carga XML para obtener una precarga revisable." :
                $"{concept.State}\n{string.Join("\n", concept.Pending.Concat(concept.Assumptions.Where(s => s.StartsWith("SUPUESTO SIN FUENTES:"))))}";
            // The CURP warning is added only when the conflict metric is positive.
            if (code == "NOMINA") foot.Text += "\nISR de empleados separado del ISR propio. RFC observados; sin XML no confirma ausencia de trabajadores." + (ResultMetric("PayrollCurpConflicts") > 0 ? "\nCURP distintas entre CFDI del mismo RFC: revisar originales." : "");
            if (code == "IVA") foot.Text += "\nIVA candidato sujeto a procedencia; saldo a favor separado. Retenciones a proveedores son otra obligación.";
            if (activeXml && concept is not null && code == "IVA") foot.Text += "\nAjustes, otros cargos y saldo anterior aplicados: 0 SUPUESTO; antecedentes conservados sin aplicar.";
            if (activeXml && concept is not null && code == "ISR") foot.Text += "\n" + (profile is ControlCfdiFiscal.Core.PreloadProfiles.PreloadProfile.ResicoPm or ControlCfdiFiscal.Core.PreloadProfiles.PreloadProfile.Pf612 ? "PTU, pérdidas, pagos anteriores y ajustes adicionales: 0 SUPUESTO; antecedentes reales desconocidos." : "Ingresos y retenciones adicionales: 0 SUPUESTO; se conservan las retenciones documentadas.");
        }
    }

    /// <summary>
    /// Gives the period's 16% VAT base: issued rows when paid is false, received VAT-candidate rows
    /// when true. Platform625 issued bases come from the retention details when any retention falls
    /// in the period. The result is null with no paper, no context or no rows, or when any row has
    /// an invalid link or incomplete VAT. Otherwise it sums the bases of Traslado taxes with code
    /// 002, factor Tasa and rate 0.16.
    /// </summary>
    private decimal? ProfileVatBasis(bool paid)
    {
        if (paper is null || context is null) return null;
        var rows = paper.Cash.Where(c => c.Period == context.Taxpayer.Period && c.Direction == (paid ? "Recibido" : "Emitido") && (!paid || c.VatCandidate == true)).ToArray();
        if (!paid && profile == ControlCfdiFiscal.Core.PreloadProfiles.PreloadProfile.Platform625 && paper.Retentions.Any(r => r.Document.Period == context.Taxpayer.Period))
            return ControlCfdiFiscal.Core.PreloadProfiles.PreloadPaper.Sum(paper.Retentions.Where(r => r.Document.Period == context.Taxpayer.Period).SelectMany(r => r.Document.Details).Select(d => d.VatBase16), false);
        if (rows.Length == 0) return null;
        return rows.Any(r => !r.LinkValid || !r.VatComplete) ? null : ControlCfdiFiscal.Core.PreloadProfiles.PreloadPaper.Sum(rows.SelectMany(r => r.Taxes).Where(t => t.Kind == "Traslado" && t.Code == "002" && t.Factor == "Tasa" && t.Rate == 0.16m).Select(t => t.Basis), true);
    }

    private void PlatformRetentionsByMonth()
    {
        // Nothing is shown without papers, when the view does not match, or while it is busy.
        if (paper is null || !Matches() || IsBusy) return;
        // Lists all retention documents sorted by period and passes their UUIDs to the table as
        // its IDs.
        Table("Retenciones plataformas por mes: fuente documental, sin agregar ingresos otra vez", paper.Retentions.Select(r => new { r.Document.Period, r.Document.Uuid, Emisor = r.Document.IssuerRfc, Receptor = r.Document.ReceiverRfc, IsrRetenido = r.Document.WithheldIsr, IvaRetenido = r.Document.WithheldVat, IvaTrasladado = r.Document.OutputVat, Complemento = r.Document.GrossComplement, Incidencias = string.Join("; ", r.Document.BlockingIssues) }).OrderBy(r => r.Period), paper.Retentions.Select(r => r.Document.Uuid));
    }
}
