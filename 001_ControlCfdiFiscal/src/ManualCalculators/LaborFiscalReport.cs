/*
 * Turns one LaborResult into a Spanish report for a single payment, first as plain lines, then as
 * a printable FlowDocument, then as a window with a print button. Text decides which lines appear
 * and in what order. Build turns each line of that text into one paragraph, so Text is the only
 * source of content. Open keeps the same result for the life of the window, and rebuilds the
 * document whenever the detail checkbox changes or a print is requested. Printing goes through a
 * licensing check and the printer's page size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ControlCfdiFiscal.Services;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Window = System.Windows.Window;
namespace ControlCfdiFiscal.ManualCalculators;
public static class LaborFiscalReport
{
    /// <summary>
    /// Builds the report as lines joined by Environment.NewLine: a header, one of two layouts, the
    /// ISR exempt and taxable totals, each pending item, an optional detail block, and a statutory
    /// footer that is added even when details are off.
    /// </summary>
    public static string Text(LaborResult result, bool includeDetails = true)
    {
        var lines = new List<string> { result.Title, "Fecha de pago: " + result.PaymentDate.ToString("yyyy-MM-dd"), "Importes de este pago. Retención provisional revisable; no es impuesto anual ni declaración." };
        // The layout is chosen only by the title's prefix, so any title that does not start with
        // "Finiquito" gets the payroll layout with cash, in-kind and quota lines.
        if (result.Title.StartsWith("Finiquito"))
        {
            lines.Add("Total bruto: " + LaborFiscalEngine.Money(result.Gross));
            lines.Add("ISR ordinario: " + LaborFiscalEngine.Money(result.OrdinaryIsr));
            lines.Add("Base especial agrupada: " + LaborFiscalEngine.Money(result.SpecialTaxable));
            lines.Add("ISR especial · separación/judicial: " + LaborFiscalEngine.Money(result.SpecialIsr));
            lines.Add("ISR retenido total: " + LaborFiscalEngine.Money(result.Isr));
            lines.Add("Neto estimado según conceptos incluidos: " + LaborFiscalEngine.Money(result.Net));
            lines.Add("Origen: " + result.IsrOrigin);
            if (result.JudicialEstimate)
            {
                lines.Add("ESTIMACIÓN JUDICIAL: salarios caídos e intereses se agrupan para retención art96, sin exención adicional90UMA ni subsidio. Intereses bajo supuesto accesorio indemnizatorio; no se encontró criterio fiscal directo. ISR especial manual revisado disponible. Criterios de Pleno de Circuito no se presentan como obligación nacional.");
            }
        }
        else
        {
            lines.Add("Efectivo de este pago: " + LaborFiscalEngine.Money(result.CashGross));
            lines.Add("Especie/depósito al fondo: " + LaborFiscalEngine.Money(result.InKindGross));
            lines.Add("Percepciones valoradas totales: " + LaborFiscalEngine.Money(result.Gross));
            lines.Add("ISR retenido de este pago: " + LaborFiscalEngine.Money(result.Isr));
            lines.Add("IMSS obrero retenido: " + LaborFiscalEngine.Money(result.WorkerQuota));
            // When Payroll is null, the amount passed to Money is null rather than zero.
            lines.Add("Otras deducciones manuales: " + LaborFiscalEngine.Money(result.Payroll?.Input.OtherDeduction));
            lines.Add("Neto efectivo estimado: " + LaborFiscalEngine.Money(result.Net));
            lines.Add("Aportaciones patronales · no descontadas al neto: " + LaborFiscalEngine.Money(result.EmployerQuota));
            lines.Add("Origen ISR: " + result.IsrOrigin);
            lines.Add("Origen cuotas: " + result.QuotaOrigin);
            lines.Add("SBC vigente independiente; el integrable clasificado no se convierte automáticamente en SBC ni se añade otra vez.");
        }
        lines.Add("Exento ISR: " + LaborFiscalEngine.Money(result.Exempt));
        lines.Add("Gravado ISR: " + LaborFiscalEngine.Money(result.Taxable));
        // Missing holds one message per key, so each pending issue appears once, in the
        // dictionary's enumeration order.
        foreach (var m in result.Missing) lines.Add("Pendiente: " + m.Key + " · " + m.Value);
        if (includeDetails)
        {
            // The captured-parameters block exists only when a payroll calculation is attached, as
            // LaborPayrollCalculator.Apply sets it.
            if (result.Payroll is { } pay)
            {
                lines.Add("PARÁMETROS CAPTURADOS");
                lines.Add("Periodo de tarifa: " + SalaryFiscalEngine.PeriodName(pay.Input.Period));
                lines.Add("SBC diario vigente: " + LaborFiscalEngine.Money(pay.Input.Sbc));
                // The risk premium is formatted with the invariant culture and up to five
                // decimals, so 1.5 prints as "1.5%" and 0.54355 as "0.54355%"; null prints as
                // "Pendiente".
                lines.Add("Prima de riesgo patronal: " + (pay.Input.RiskPercent is { } rr ? rr.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) + "%" : "Pendiente"));
                foreach (var s in pay.Input.Segments) lines.Add($"Cotización {s.Year}-{s.Month:00}: días {s.Days}, incapacidades {s.Incapacity}, ausencias {s.UnpaidAbsence}, ausencias previas {s.AbsencesAlreadyApplied}; UMA {LaborFiscalEngine.Money(s.Uma)}, mínimo {LaborFiscalEngine.Money(s.Minimum)}. Incidencias no restadas otra vez al efectivo capturado.");
            }
            lines.Add("DETALLE DE CONCEPTOS");
            foreach (var r in result.Rows) lines.Add(r.Group + " · " + r.Label + ": " + LaborFiscalEngine.Money(r.Amount) + " | exento " + LaborFiscalEngine.Money(r.Exempt) + " | gravado " + LaborFiscalEngine.Money(r.Taxable) + (r.NoIncome > 0 ? " | no ingreso ISR " + LaborFiscalEngine.Money(r.NoIncome) : "") + (r.Note.Length > 0 ? " · " + r.Note : ""));
            if (result.Payroll?.Isr is { } isr) { lines.Add("Base gravada acumulada del periodo: " + LaborFiscalEngine.Money(isr.Base)); lines.Add("ISR antes de subsidio: " + LaborFiscalEngine.Money(isr.Gross)); lines.Add("Subsidio acumulado aplicado: " + LaborFiscalEngine.Money(isr.AppliedSubsidy)); }
            // IMSS rows are listed only for engine-computed quotas, since the covered and manual
            // modes set other origin texts. Apply runs the engine with a 0 risk premium when none
            // was captured, so the work-risk employer figure is hidden and its rate shown as
            // pending.
            if (result.QuotaOrigin.StartsWith("Motor") && result.Payroll?.Imss is { } imss) foreach (var q in imss.Rows) lines.Add(q.Label + " | obrero " + LaborFiscalEngine.Money(q.Worker) + " | patrón " + LaborFiscalEngine.Money(q.Label == "Riesgo de trabajo" && result.Payroll.Input.RiskPercent is null ? null : q.Employer) + " | tasa patrón " + (q.Label == "Riesgo de trabajo" && result.Payroll.Input.RiskPercent is null ? "Pendiente" : q.EmployerRate) + " | tasa obrero " + q.WorkerRate);
            lines.AddRange(result.Notes);
        }
        lines.Add("LFT arts.48-53,61,66-68,73,75,76,79-80,84,87,89,162,485-486; LISR arts.27XI,93-96; LSS27-32,36; SCJN2013286,2023036,2022609,ejecutoria29510; decretos subsidio2025/2026. Revisión oficial 12-10-2026.");
        return string.Join(Environment.NewLine, lines);
    }
    /// <summary>
    /// Default page of 816 by 1056 device-independent units, which is 8.5 by 11 inches at 96 units
    /// per inch; printing replaces this size with the printer's printable area.
    /// </summary>
    public static FlowDocument Build(LaborResult result, bool includeDetails = true)
    {
        var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 11, PageWidth = 816, PageHeight = 1056, PagePadding = new Thickness(38), ColumnWidth = 740, Foreground = Brushes.Black };
        // Splitting on NewLine undoes the Join in Text, so any single item that contains a line
        // break becomes several paragraphs. Lines are bold when they equal the title or start with
        // "Total bruto", "Neto" or "ESTIMACIÓN"; "Neto" matches both net-amount lines.
        foreach (var line in Text(result, includeDetails).Split(Environment.NewLine)) doc.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 5), FontWeight = line == result.Title || line.StartsWith("Total bruto") || line.StartsWith("Neto") || line.StartsWith("ESTIMACIÓN") ? FontWeights.SemiBold : FontWeights.Normal });
        return doc;
    }
    /// <summary>
    /// Shows a non-modal report window; the handlers below capture snapshot, so every rebuild and
    /// print uses the same result.
    /// </summary>
    public static void Open(Window owner, LaborResult snapshot)
    {
        var w = new Window { Title = "Reporte · " + snapshot.Title, Owner = owner, Width = 730, Height = 690, MinWidth = 440, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var root = new DockPanel();
        var top = new WrapPanel { Margin = new Thickness(10) };
        var print = new Button { Content = "Imprimir o guardar PDF", Padding = new Thickness(14, 6, 14, 6) };
        top.Children.Add(print);
        var details = new CheckBox { Content = "Incluir detalle del cálculo", Margin = new Thickness(12, 5, 0, 0) };
        top.Children.Add(details);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        // The reader starts without details, and its own printing is off so that printing only
        // happens through the button and its licensing check.
        var reader = new FlowDocumentReader { Document = Build(snapshot, false), IsPrintEnabled = false, ViewingMode = FlowDocumentReaderViewingMode.Page };
        root.Children.Add(reader);
        // Each toggle builds a whole new document instead of editing the displayed one.
        details.Checked += (_, _) => reader.Document = Build(snapshot, true);
        details.Unchecked += (_, _) => reader.Document = Build(snapshot, false);
        print.Click += (_, _) =>
        {
            // The license check runs before the print dialog appears; if it fails, nothing more
            // happens.
            if (!LicensingAccess.EnsurePdfOrPrint(w)) return;
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;
            // Printing uses a separate document, so resizing its pages to the printable area
            // leaves the on-screen document unchanged.
            var doc = Build(snapshot, details.IsChecked == true);
            doc.PageWidth = dlg.PrintableAreaWidth;
            doc.PageHeight = dlg.PrintableAreaHeight;
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, snapshot.Title);
        };
        w.Content = root;
        w.Show();
    }
}
