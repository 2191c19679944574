/*
 * Builds a one-section A4 PDF summary from the report tables and writes it to the given stream. It
 * first sets styles, the letterhead and a page-numbered footer. It then adds, in order: the period
 * header, one block per row of the obligations table, selected option rows from the cover table, a
 * count of manual captures or adjustments, an abbreviated list of pending items and a closing
 * sources section. Tables are looked up by exact name; a missing obligations table gets a notice,
 * while the other missing tables are skipped. Normalize and Format support the header lookup and
 * the cell text.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ControlCfdiFiscal.Core;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using Color = MigraDocCore.DocumentObjectModel.Color;

namespace ControlCfdiFiscal.Services;

public static class FiscalSummaryPdf
{
    public static void Export(Stream destination, IReadOnlyList<Pm601ReportTable> tables, string rfc,
        string period, string module, string state, string rules, DateTimeOffset generated, string fingerprint)
    {
        // Called before any document object is created, ahead of all rendering and writing to
        // destination.
        LicensingAccess.RequirePdfOrPrint();
        var document = new Document { Info = { Title = module + " · resumen · " + rfc, Author = "Control CFDI Integral", Subject = state + " | " + rules } };
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Arial";
        normal.Font.Size = 9;
        normal.ParagraphFormat.SpaceAfter = 5;
        var heading = document.Styles["Heading1"]!;
        heading.Font.Size = 15;
        heading.Font.Bold = true;
        heading.Font.Color = new Color(16, 59, 82);

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromMillimeter(16);
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromMillimeter(16);
        // 178 equals the 210 mm A4 width minus the two 16 mm side margins.
        OfficePdfLetterhead.Header(section, OfficeReportBrand.Current(), null, 178);
        var footer = section.Footers.Primary.AddParagraph("Control CFDI Integral · resumen de papel de trabajo · página ");
        footer.AddPageField();
        footer.AddText(" de ");
        footer.AddNumPagesField();
        footer.Format.Font.Size = 7;

        section.AddParagraph("RESUMEN DEL PERIODO", "Heading1");
        section.AddParagraph(module + " · RFC " + rfc);
        section.AddParagraph("Periodo: " + period + " · generado " + generated.ToString("yyyy-MM-dd HH:mm 'UTC'"));
        var state_paragraph = section.AddParagraph(state);
        state_paragraph.Format.Font.Bold = true;
        state_paragraph.Format.Font.Color = new Color(149, 68, 23);

        var summary = tables.FirstOrDefault(t => t.Name == "Resumen obligaciones");
        if (summary is not null)
        {
            var rows = summary.CopyRows();
            var headers = rows[0].Select(x => x?.ToString() ?? "").ToArray();
            // Returns the cell under the first header that matches any key after Normalize, so
            // "Causado MXN" matches "Causado". A missing header or a row shorter than the header
            // yields "Sin dato".
            string Field(object?[] row, params string[] keys)
            {
                int index = Array.FindIndex(headers, h => keys.Any(k => Normalize(h) == Normalize(k)));
                return index < 0 || index >= row.Length ? "Sin dato" : Format(row[index]);
            }
            foreach (var row in rows.Skip(1))
            {
                string obligation = Field(row, "Obligación", "Nombre", "Concepto");
                string rowPeriod = Field(row, "Periodo");
                // A row without its own period falls back to the report period passed in.
                var heading_row = section.AddParagraph(obligation + " · " + (rowPeriod == "Sin dato" ? period : rowPeriod));
                // KeepWithNext prevents a page break between the obligation title and its amount
                // lines.
                heading_row.Format.Font.Bold = true; heading_row.Format.KeepWithNext = true;
                section.AddParagraph("Causado: " + Field(row, "Causado", "Impuesto causado") + " · Propuesta: " + Field(row, "Propuesta", "Pago preliminar", "Propuesta no aprobada", "Pago propuesto") + " · Revisable: " + Field(row, "Pago revisable", "Revisado", "Importe revisado", "Pago confirmado"));
                section.AddParagraph("Pago a pesos: " + Field(row, "Pesos CFF20", "Pago pesos CFF20", "Pago a pesos") + " · Retención no aplicada / favor: " + Field(row, "Retención no aplicada / favor", "Exceso informativo", "Favor / exceso", "Saldo a favor", "Exceso / favor sin arrastre"));
            }
        }
        else section.AddParagraph("Consulta el resumen de obligaciones del Excel; este formato conserva las tablas completas en anexos.");

        var guide = tables.FirstOrDefault(t => t.Name == "Portada y alcance");
        if (guide is not null)
            foreach (var row in guide.CopyRows().Skip(1).Where(r => r[0]?.ToString() is "Elección" or "Opción ISR" or "Opción IVA"))
                section.AddParagraph(row[0]?.ToString() + ": " + FiscalUi.Choice(Format(row[1])));

        var captures = tables.FirstOrDefault(t => t.Name == "Capturas y ajustes");
        if (captures is not null)
        {
            var rows = captures.CopyRows();
            var headers = rows[0].Select(v => v?.ToString() ?? "").ToArray();
            // Both columns are found by case-insensitive substring match. An index of -1 turns
            // that test off for every row.
            int source = Array.FindIndex(headers, h => h.Contains("Manual", StringComparison.OrdinalIgnoreCase) || h.Contains("Captura", StringComparison.OrdinalIgnoreCase));
            int adjust = Array.FindIndex(headers, h => h.Contains("Ajuste", StringComparison.OrdinalIgnoreCase));
            // A row counts when its capture cell is non-null or its adjustment is a nonzero
            // decimal. Adjustment values of any other type are not counted.
            int count = rows.Skip(1).Count(r => (source >= 0 && r[source] is not null) || (adjust >= 0 && r[adjust] is decimal d && d != 0));
            section.AddParagraph("Capturas manuales o ajustes: " + count + " renglones. Son decisiones registradas; consulta importe, motivo y fuente en el Excel.");
        }
        var pending = tables.FirstOrDefault(t => t.Name == "Pendientes");
        if (pending is not null)
        {
            var rows = pending.CopyRows().Skip(1).ToArray();
            section.AddParagraph("ASUNTOS POR REVISAR", "Heading1");
            section.AddParagraph(rows.Length + " renglones de pendientes/control. Se muestra una vista abreviada; todos están en Excel y en los anexos completos.");
            // Rows are grouped by their first cell. An empty row or a null first cell falls into
            // the "Control" group.
            foreach (var group in rows.GroupBy(r => r.ElementAtOrDefault(0)?.ToString() ?? "Control"))
            {
                section.AddParagraph(group.Key + " · " + group.Count() + " renglones").Format.Font.Bold = true;
                // Only the first two rows per group are printed; the rest are reflected only in
                // the group's count line.
                foreach (var row in group.Take(2))
                {
                    string text = string.Join(" · ", row.Skip(1).Select(Format));
                    // 280 characters is the same long-text threshold that EstimatePages uses to
                    // count wrapped cells.
                    section.AddParagraph(text.Length <= 280 ? text : text[..280] + "… (texto completo en Excel)");
                }
            }
        }
        section.AddParagraph("FUENTES Y ALCANCE", "Heading1");
        section.AddParagraph("Reglas: " + rules);
        section.AddParagraph("Huella del resultado/entradas: " + fingerprint);
        section.AddParagraph("Resumen derivado de las mismas tablas del Excel. Los documentos, pagos, ajustes, soporte y detalle de cálculo se consultan en el expediente y los anexos. No confirma vigencia SAT ni equivale a declaración presentada o impuesto definitivo.");
        // true requests Unicode text in the renderer. Saving with false leaves destination open
        // for the caller to close.
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(destination, false);
    }
    /// <summary>
    /// Removes "MXN" and spaces and lowercases the text, so header matching ignores currency tags,
    /// spacing and case.
    /// </summary>
    private static string Normalize(string text) => text.Replace("MXN", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "").ToLowerInvariant();
    /// <summary>
    /// Decimals use es-MX grouping with two places (1234.5 → "1,234.50"), dates print as
    /// yyyy-MM-dd, and null reads as pending.
    /// </summary>
    private static string Format(object? value) => value switch { null => "Pendiente / sin dato", decimal d => d.ToString("N2", CultureInfo.GetCultureInfo("es-MX")), DateTime d => d.ToString("yyyy-MM-dd"), _ => value.ToString() ?? "Sin dato" };
}
