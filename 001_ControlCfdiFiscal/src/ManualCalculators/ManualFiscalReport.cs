/*
 * Builds a manual tax calculation report from a ManualResult, either as plain text or as a
 * printable WPF document, and opens it in a preview window. Lines is the single source of content:
 * Text joins its lines and Build turns each line into a paragraph, so both outputs match. Build
 * styles headings by comparing each line's exact text, so heading strings must stay in step with
 * Lines. Open shows the document and prints a freshly built copy sized to the printer.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using ControlCfdiFiscal.ManualCalculators;

namespace ControlCfdiFiscal.ManualCalculators;

public static class ManualFiscalReport
{
    /// <summary>
    /// A null amount prints as "Pendiente"; otherwise Mexican Spanish grouping with two decimals,
    /// e.g. 1234.5 becomes "$1,234.50".
    /// </summary>
    static string Money(decimal? v) => v is null ? "Pendiente" : "$" + v.Value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// The lines are produced lazily, so each call to Text or Build reads the result again from the
    /// start.
    /// </summary>
    static IEnumerable<string> Lines(ManualResult r, bool detail)
    {
        yield return "REPORTE DE CÁLCULO MANUAL";
        yield return r.Name;
        yield return $"Ejercicio {r.Context.Year} · ISR: {r.IsrPeriod} · IVA: {r.VatPeriod} · MXN";
        yield return "Generado: " + r.Generated.ToString("yyyy-MM-dd HH:mm zzz");
        if (r.Example) yield return "EJEMPLO FICTICIO · SUSTITUIR CANTIDADES";
        yield return "ISR propio estimado a cargo: " + Money(r.Isr.Payable);
        yield return "IVA propio estimado a cargo: " + Money(r.Vat.Payable);
        yield return "TOTAL ESTIMADO A CARGO: " + Money(r.Total);
        // Credit and carry-over lines appear only for positive amounts, so a zero value adds no
        // line.
        if (r.Isr.MonthCredit > 0) yield return "Retenciones / pagos ISR no aplicados (informativo): " + Money(r.Isr.MonthCredit);
        if (r.Vat.MonthCredit > 0) yield return "IVA a favor generado en este periodo: " + Money(r.Vat.MonthCredit);
        if (r.Vat.PriorRemaining > 0) yield return "Remanente IVA anterior: " + Money(r.Vat.PriorRemaining);
        // Pending items are listed with all ISR entries first, then all IVA entries.
        foreach (var tax in new[] { ("ISR", r.Isr), ("IVA", r.Vat) }) foreach (var p in tax.Item2.Pending) yield return tax.Item1 + " pendiente: " + p;
        yield return "CAPTURA Y OPCIONES CONSIDERADAS";
        foreach (var opt in r.Choices) yield return opt;
        // A missing value prints "Pendiente", plus its text in parentheses when that text is not
        // empty; the "Coefficient" key prints with four fixed decimals (0.5 becomes "0.5000");
        // every other value is formatted as money.
        foreach (var i in r.Inputs) yield return $"{i.Tax} · {i.Label}: {(i.Value is null ? "Pendiente" + (i.Text.Length > 0 ? " (" + i.Text + ")" : "") : i.Key == "Coefficient" ? i.Value.Value.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) : Money(i.Value))} · {i.Origin}";
        if (detail) foreach (var (title, tax) in new[] { ("DETALLE ISR", r.Isr), ("DETALLE IVA", r.Vat) })
        {
            yield return title;
            // A row noted "%" with a value prints as a percentage with up to four decimals (16
            // becomes "16%"), and that note is not repeated; any other non-empty note is appended
            // after " · ".
            foreach (var row in tax.Rows) yield return row.Label + ": " + (row.Note == "%" && row.Value is decimal p ? p.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "%" : Money(row.Value)) + (row.Note.Length > 0 && row.Note != "%" ? " · " + row.Note : "");
        }
        yield return "ALCANCE";
        foreach (var n in r.Notes) yield return n;
        yield return "Cálculo revisable; no es declaración, impuesto definitivo ni validación SAT.";
        yield return "Reglas: " + r.Source;
        yield return "Control CFDI Integral · Otros negocios y periodos";
    }
    public static string Text(ManualResult r, bool detail) => string.Join(System.Environment.NewLine, Lines(r, detail));
    public static FlowDocument Build(ManualResult r, bool detail)
    {
        // 816 by 1056 device-independent units at 96 per inch is an 8.5 by 11 inch page.
        var d = new FlowDocument { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 11, PagePadding = new Thickness(38), ColumnWidth = 700, PageWidth = 816, PageHeight = 1056, Foreground = Brushes.Black };
        foreach (var line in Lines(r, detail))
        {
            // These literals must match the heading strings yielded by Lines exactly, or a heading
            // loses its styling.
            bool head = line is "REPORTE DE CÁLCULO MANUAL" or "CAPTURA Y OPCIONES CONSIDERADAS" or "DETALLE ISR" or "DETALLE IVA" or "ALCANCE";
            // KeepWithNext keeps a heading on the same page as the line after it; only the title
            // gets 17 pt.
            var p = new Paragraph(new Run(line)) { Margin = new Thickness(0, head ? 8 : 0, 0, head ? 5 : 3), FontWeight = head || line.StartsWith("TOTAL ESTIMADO") ? FontWeights.SemiBold : FontWeights.Normal, FontSize = head && line.StartsWith("REPORTE") ? 17 : 11, KeepWithNext = head };
            d.Blocks.Add(p);
        }
        return d;
    }
    public static void Open(Window owner, ManualResult snapshot, bool details)
    {
        var window = new Window { Title = "Reporte · " + snapshot.Name, Owner = owner, Width = 700, Height = 680, MinWidth = 440, MinHeight = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var panel = new DockPanel();
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
        var print = new Button { Content = "Imprimir", Padding = new Thickness(15, 5, 15, 5) };
        top.Children.Add(print); top.Children.Add(new TextBlock { Text = "Vista del reporte propio · elige impresora o guardar como PDF", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap });
        DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
        // The reader's own print command is disabled, so printing goes only through the button's
        // handler.
        var reader = new FlowDocumentReader { Document = Build(snapshot, details), ViewingMode = FlowDocumentReaderViewingMode.Page, IsFindEnabled = false, IsPrintEnabled = false, IsTwoPageViewEnabled = false, IsScrollViewEnabled = true };
        panel.Children.Add(reader);
        // Printing needs the license check and a confirmed dialog, then resizes a new copy so the
        // on-screen document keeps its page size.
        print.Click += (_, _) => { if (!ControlCfdiFiscal.Services.LicensingAccess.EnsurePdfOrPrint(window)) return; var d = new PrintDialog(); if (d.ShowDialog() != true) return; var copy = Build(snapshot, details); copy.PageWidth = d.PrintableAreaWidth; copy.PageHeight = d.PrintableAreaHeight; d.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)copy).DocumentPaginator, "Cálculo manual " + snapshot.Name + " " + snapshot.IsrPeriod); };
        window.Content = panel; window.Show();
    }
}
