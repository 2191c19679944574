/*
 * Fills the rental-income summary panel from the current month's capture choices and fields, the
 * loaded CFDI documents in paper, and the computed result. RefreshRentalApproved works out the VAT
 * and ISR month ranges from the frequency and annual-payment choices. It then writes each row
 * through RentalValue, using ResultMetric values and the related document ids, and adjusts labels,
 * row visibility and footnotes. Last, it calls RefreshRentalPayroll and RefreshRentalDetails.
 * rentalSyncing stays true for the whole refresh and is cleared in finally, even when a step
 * throws.
 */
namespace ControlCfdiFiscal;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

public sealed partial class PreloadAdditionalView : UserControl
{
    private void RefreshRentalApproved()
    {
        // A null rentalBody means the panel has not been built, so nothing is touched; the
        // null-forgiving accesses below rely on the other rental controls existing once it is set.
        if (rentalBody is null) return;
        rentalSyncing = true;
        try
        {
            // Data entry is enabled only when Matches() holds and no work is running.
            rentalDataBody!.IsEnabled = Matches() && !IsBusy;
            if (rentalReturnButton is not null) rentalReturnButton.IsEnabled = !IsBusy;
            var month = context is null ? null : capture?.Period(context.Taxpayer.Month);
            // The stored choice maps to a three-state check: "Sí" checks, "No" unchecks, and
            // anything else, including a missing key (default ""), leaves it indeterminate.
            rentalTenant!.IsChecked = month?.Choices.GetValueOrDefault("RentalTenantPm", "") switch
            {
                "Sí" => true,
                "No" => false,
                _ => null
            };
            // The flag is set true again right after this call, so the rest of the refresh runs
            // with it on whatever SyncRentalMonth leaves it at.
            SyncRentalMonth();
            rentalSyncing = true;
            // With no context, month 1 is assumed.
            var currentMonth = context?.Taxpayer.Month ?? 1;
            // Quarterly VAT starts at the quarter's first month: for month 8, (8-1)/3*3+1 = 7, so
            // the range is 7–8; monthly VAT uses 8 alone.
            var vatFirst = (month?.Choices.GetValueOrDefault("VatFrequency", "Mensual") == "Trimestral" ? (currentMonth - 1) / 3 * 3 + 1 : currentMonth);
            var quarterly = month?.Choices.GetValueOrDefault("RentalFrequency", "Mensual") == "Trimestral";
            var longProcedure = month?.Choices.GetValueOrDefault("RentalLastAnnual") == "Sí";
            // A last annual payment spans January to the current month; otherwise the same quarter
            // arithmetic or the single month applies.
            var isrFirst = longProcedure ? 1 : quarterly ? (currentMonth - 1) / 3 * 3 + 1 : currentMonth;
            var emittedIds = RentalIds("Emitido", vatFirst, currentMonth);
            var receivedIds = RentalIds("Recibido", vatFirst, currentMonth);
            var isrEmittedIds = RentalIds("Emitido", isrFirst, currentMonth);
            var emitted = paper?.Span("Emitido", vatFirst, currentMonth).ToArray() ?? [];
            // The taxable base is null when no documents were emitted or any has an invalid link
            // or incomplete VAT. Otherwise it sums the bases of transferred taxes with code "002",
            // factor "Tasa" and rate 0.16.
            var taxable = emitted.Length == 0 || emitted.Any(c => !c.LinkValid || !c.VatComplete) ? null : PreloadPaper.Sum(emitted.SelectMany(c => c.Taxes).Where(t => t.Kind == "Traslado" && t.Code == "002" && t.Factor == "Tasa" && t.Rate == .16m).Select(t => t.Basis), true);
            // The adjustment counts only for captured (non-XML) mode. The field parses with
            // invariant culture, allowing sign and decimal point but no thousands separator, so
            // "1,500" becomes 0. Captured "IVA" adjustments across the VAT range are then added.
            var vatAdjustment = month is not null && !ActiveXml ? (decimal.TryParse(month.Fields.GetValueOrDefault("VatAdjustment", "0"), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var parsedVatAdjustment) ? parsedVatAdjustment : 0m) + PreloadCaptureWorkflow.Adjustment(capture, vatFirst, currentMonth, "IVA") : 0m;
            RentalValue("VatBasis16", taxable, emittedIds);
            RentalValue("VatOutput", ResultMetric("VatOutput"), emittedIds);
            // This row shows the result metric minus vatAdjustment, while the VatInputFinal row
            // shows the metric itself and is collapsed when the adjustment is zero.
            RentalValue("VatInput", ResultMetric("VatInput") is decimal baseInput ? baseInput - vatAdjustment : null, receivedIds, "VatInputOverride");
            // Received documents with payment form code "01" feed the cash VAT row.
            var cashPaid = paper?.Span("Recibido", vatFirst, currentMonth).Where(c => c.PaymentForm == "01").ToArray() ?? [];
            // Source and invoice UUIDs are both linked, dropping empty ones and duplicates.
            RentalValue("CashVat", CashVatAmount(cashPaid), cashPaid.SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }).Where(id => id.Length > 0).Distinct().ToArray());
            RentalValue("VatInputFinal", ResultMetric("VatInput"));
            ((FrameworkElement)rentalRows["VatInputFinal"].Grid.Parent).Visibility = vatAdjustment == 0 ? Visibility.Collapsed : Visibility.Visible;
            RentalValue("VatClientRetention", ResultMetric("VatClientRetention"), emittedIds);
            // The long procedure swaps in the annual income metric and the "AnnualIncome" override
            // key.
            RentalValue("IsrIncome", ResultMetric(longProcedure ? "RentalAnnualIncome" : "IsrIncome"), isrEmittedIds, longProcedure ? "AnnualIncome" : "IncomeOverride");
            RentalValue("RentalPredial", ResultMetric("RentalPredial"), null, "Predial");
            RentalValue("RentalReal", ResultMetric("IsrDeductions"), null, "RentalRealDeduction");
            RentalValue("IsrDeductions", ResultMetric(longProcedure ? "RentalAnnualDeductions" : "IsrDeductions"));
            RentalValue("IsrBasis", ResultMetric("IsrBasis"));
            RentalValue("IsrHeld", ResultMetric("IsrHeld"), isrEmittedIds);
            RentalValue("RentalCarryUsed", ResultMetric("RentalCarryUsed"));
            ((FrameworkElement)rentalRows["RentalCarryUsed"].Grid.Parent).Visibility = ResultMetric("RentalCarryUsed") is > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Single throws unless exactly one concept has the code; a null result leaves both
            // concepts null.
            var isr = result?.Concepts.Single(c => c.Code == "ISR");
            var vat = result?.Concepts.Single(c => c.Code == "IVA");
            RentalValue("IsrCaused", isr?.Caused);
            RentalValue("IsrPay", isr is null || result is null ? null : PreloadBookPresentation.ConceptValue(result, isr));
            // A positive favor balance is shown instead of the concept value; a non-decimal
            // concept value yields null.
            RentalValue("VatPay", vat is null || result is null ? null : PreloadBookPresentation.ConceptValue(result, vat) is decimal value ? vat.Favor > 0 ? vat.Favor : value : null);
            rentalRows["VatPay"].Label.Text = vat is not null && vat.Favor > 0 ? "IVA a favor" : "IVA a cargo";
            // The predial row is for the non-real method; the real-deduction row is for the
            // "Reales" method. Both are hidden under the long procedure.
            var realDeductions = month?.Choices.GetValueOrDefault("RentalMethod") == "Reales";
            ((FrameworkElement)rentalRows["RentalPredial"].Grid.Parent).Visibility = realDeductions || longProcedure ? Visibility.Collapsed : Visibility.Visible;
            ((FrameworkElement)rentalRows["RentalReal"].Grid.Parent).Visibility = realDeductions && !longProcedure ? Visibility.Visible : Visibility.Collapsed;
            rentalRows["IsrDeductions"].Label.Text = longProcedure ? "(−) Deducción anual considerada" : realDeductions ? "(−) Deducciones reales consideradas" : "(−) Deducción del 35% + predial";
            rentalRows["IsrIncome"].Label.Text = longProcedure ? "Rentas anuales consideradas, sin IVA" : quarterly ? "Rentas cobradas del trimestre, sin IVA" : "Rentas cobradas del mes, sin IVA";
            rentalRows["IsrCaused"].Label.Text = longProcedure ? "ISR según tarifa anual" : quarterly ? "ISR según tarifa trimestral" : "ISR según tarifa mensual";
            // This label overrides the one set above when an income override, nonzero extra income
            // or a captured "Ingreso" adjustment in the ISR range exists.
            if (month is not null && !ActiveXml
                && (month.Fields.GetValueOrDefault("IncomeOverride", "").Length > 0
                    || decimal.TryParse(month.Fields.GetValueOrDefault("ExtraIncome", "0"), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var extraIsr) && extraIsr != 0
                    || PreloadCaptureWorkflow.Adjustment(capture, isrFirst, currentMonth, "Ingreso") != 0)) rentalRows["IsrIncome"].Label.Text = "Rentas consideradas del periodo, sin IVA";
            rentalRows["VatOutput"].Label.Text = month is not null && !ActiveXml && month.Fields.GetValueOrDefault("VatOutputOverride", "").Length > 0 ? "IVA trasladado considerado" : "IVA trasladado";
            rentalRows["VatBasis16"].Label.Text = "Valor de los actos gravados al 16% (XML)";
            // Own withholding counts when an override is set, OwnWithholding parses nonzero, or a
            // "Retención ISR" adjustment in the ISR range has no void with the same Id. When month
            // is set, capture is assumed non-null.
            var ownWithholding = month is not null && !ActiveXml && (month.Fields.GetValueOrDefault("WithholdingOverride", "").Length > 0 || (decimal.TryParse(month.Fields.GetValueOrDefault("OwnWithholding", "0"), out var ownAmount) && ownAmount != 0) || capture!.Adjustments.Any(a => a.Concept == "Retención ISR" && a.Month >= isrFirst && a.Month <= currentMonth && !capture.Voids.Any(b => b.Id == a.Id)));
            rentalRows["IsrHeld"].Label.Text = longProcedure || ownWithholding ? "(−) ISR retenido considerado" : "(−) ISR retenido documentado";
            rentalRows["VatClientRetention"].Label.Text = month is not null && !ActiveXml && month.Fields.GetValueOrDefault("VatWithheldOverride", "").Length > 0 ? "(−) IVA retenido considerado" : "(−) IVA retenido documentado";
            // The title depends only on vatFirst equalling currentMonth: quarterly VAT in month 7
            // gives vatFirst 7 and reads "IVA del mes".
            rentalVatTitle!.Text = vatFirst == currentMonth ? "IVA del mes" : "IVA del trimestre";
            rentalIsrSubtitle!.Text = (longProcedure ? "Último pago anualizado" : quarterly ? "Cálculo trimestral" : "Cálculo mensual") + " · Tarifa " + (context?.Taxpayer.Year.ToString() ?? "del ejercicio");
            var propertyType = month?.Choices.GetValueOrDefault("RentalPropertyType", "");
            rentalNote!.Text = "Retenciones según CFDI; marcar persona moral no genera importes. " + (propertyType == "Casa habitación" ? "Exención solo con uso exclusivo habitacional sin muebles y condiciones confirmadas en opciones." : realDeductions ? "Deducciones reales: total manual autorizado y límites revisados en opciones." : "");
            // The QA suffix is appended whenever a local QA session is current.
            rentalSources!.Text = data is null ? "Carga XML para mostrar importes y documentos del periodo." : $"{context!.Taxpayer.Period} · {data.Dossier.Documents.Count} CFDI cargados · Importes en pesos mexicanos" + (LocalQaSession.Current is null ? "" : " · QA: XML ficticios");
            var received = paper?.Span("Recibido", vatFirst, currentMonth).ToArray() ?? [];
            // Null when the first card holds no StackPanel or has no block named
            // "RentalCandidates"; the text is then skipped.
            TextBlock? candidateText = FindRentalCandidateText();
            if (candidateText is not null)
                candidateText.Text = received.Length == 0
                    ? "Sin recibidos cargados: faltante no es cero."
                    : $"{received.Count(c => c.VatCandidate == true)} candidatos · {received.Count(c => c.VatCandidate != true)} movimientos por revisar. El medio de pago no determina por sí solo el acreditamiento.";
            rentalVatFoot!.Text = RentalFoot(vat) + "\nRetenciones de documentos / capturas sustentadas. Ver detalles para proveedores y saldos.";
            rentalIsrFoot!.Text = RentalFoot(isr) + (ResultMetric("RentalRetentionExcess") is > 0 ? "\nRetención excedente informativa: " + Money(ResultMetric("RentalRetentionExcess")) : null);
            // Either footer turns dark red when its concept has pending items.
            rentalVatFoot.Foreground = (vat?.Pending.Count > 0) ? Brushes.DarkRed : Brushes.DimGray;
            rentalIsrFoot.Foreground = (isr?.Pending.Count > 0) ? Brushes.DarkRed : Brushes.DimGray;
            // Nonzero other charges, parsed like the adjustment, are appended to the VAT footer.
            if (month is not null && !ActiveXml && decimal.TryParse(month.Fields.GetValueOrDefault("VatCharges", "0"), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var charges) && charges != 0)
                rentalVatFoot.Text += "\nOtros cargos considerados: " + Money(charges);
            if (ResultMetric("VatCreditApplied") is > 0)
                rentalVatFoot.Text += "\nSaldo anterior declarado aplicado: " + Money(ResultMetric("VatCreditApplied"));
            // Dependent sections refresh while rentalSyncing is still true.
            RefreshRentalPayroll();
            RefreshRentalDetails();
        }
        finally { rentalSyncing = false; }
    }
    /// <summary>
    /// Children[0] is cast straight to Border, so an empty panel or a different first child throws.
    /// Only direct children of the StackPanel are searched.
    /// </summary>
    private TextBlock? FindRentalCandidateText()
    {
        if (((Border)rentalCards!.Children[0]).Child is not StackPanel panel) return null;
        return panel.Children.OfType<TextBlock>().FirstOrDefault(t => t.Name == "RentalCandidates");
    }
    /// <summary>
    /// Without a concept, the footer prompts for documents. Pending items are listed joined by ";
    /// ", and otherwise it shows the state plus only the assumptions prefixed "SUPUESTO SIN
    /// FUENTES:".
    /// </summary>
    private static string RentalFoot(PreloadConcept? c) => c is null ? "Carga documentos y datos esenciales." : c.Pending.Count > 0 ? "Pendiente: " + string.Join("; ", c.Pending) : c.State + " · " + string.Join(" ", c.Assumptions.Where(s => s.StartsWith("SUPUESTO SIN FUENTES:")));
}
