/*
 * Builds a landscape A4 PDF work paper from a report snapshot, with one section per report table,
 * and writes it to the given stream. Export drops two tables and sorts the rest by a fixed rank.
 * For each table it picks the visible columns with Columns, sizes them with Weight, and fills the
 * cells through Format and BreakTokens. PdfRows first reshapes the "IVA detalle" table by merging
 * rows that differ only in their base and amount. The whole document is rendered in memory before
 * saving, so a report over 350 pages throws and this method writes nothing to the destination.
 */
using System.Globalization;
using System.IO;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Resico;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharp.Pdf;

namespace ControlCfdiFiscal.Services;

public static class ResicoPdfRenderer
{
    /// <summary>
    /// Gives the grouping and decimal separators used for money and plain decimals in Format.
    /// </summary>
    static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// Appears both in the document subject and in every page footer.
    /// </summary>
    public const string TemplateVersion = "RESICO-REPORTE-PDF-1";

    public static void Export(Stream destination, ResicoReportSnapshot snapshot)
    {
        LicensingAccess.RequirePdfOrPrint();
        Document document = new();
        document.Info.Title = snapshot.ModuleLabel + " | " + snapshot.Rfc + " | " + snapshot.Period;
        document.Info.Author = "Control CFDI Integral";
        document.Info.Subject = TemplateVersion + " | " + snapshot.State + " | " + snapshot.Rules;
        Style normal = document.Styles["Normal"];
        normal.Font.Name = "Arial";
        normal.Font.Size = 8.5;
        normal.ParagraphFormat.SpaceAfter = 4;
        Style heading = document.Styles["Heading1"];
        heading.Font.Size = 15;
        heading.Font.Color = new Color(16, 59, 82);
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.SpaceAfter = 8;

        // Tables with unknown names get rank 21 and go last. OrderBy is stable, so those unknown
        // tables keep their snapshot order among themselves.
        Pm601ReportTable[] tables = snapshot.Tables.Where(t => t.Name is not ("Historial local" or "Importaciones")).OrderBy(t => Order(t.Name)).ToArray();
        // Read once and shared by the letterhead of every section.
        var brand = OfficeReportBrand.Current();
        foreach (Pm601ReportTable table in tables)
        {
            // A section per table makes each table start on a new page with its own header and
            // footer.
            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = Orientation.Landscape;

            section.PageSetup.LeftMargin = Unit.FromMillimeter(12); section.PageSetup.RightMargin = Unit.FromMillimeter(12); section.PageSetup.TopMargin = Unit.FromMillimeter(15); section.PageSetup.BottomMargin = Unit.FromMillimeter(15);
            // 273 is the usable width between the 12 mm side margins of landscape A4.
            OfficePdfLetterhead.Header(section, brand, snapshot.Rfc + "  |  " + snapshot.Period + "  |  " + snapshot.ModuleLabel + "  |  " + snapshot.State, 273);
            // The page number and page total are fields that are filled in at render time.
            Paragraph footer = section.Footers.Primary.AddParagraph("Importador v14 · " + TemplateVersion + " · " + snapshot.GeneratedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'") + "  |  Página ");
            footer.AddPageField(); footer.AddText(" de "); footer.AddNumPagesField(); footer.Format.Font.Size = 7;
            if (table.Name == "Portada y alcance")
            {
                section.AddParagraph("PAPEL DE TRABAJO FISCAL", "Heading1");
                Paragraph company = section.AddParagraph(snapshot.Company);
                company.Format.Font.Size = 18; company.Format.Font.Bold = true;
                section.AddParagraph("RFC " + snapshot.Rfc + "  •  " + snapshot.Period + "  •  " + snapshot.ModuleLabel + " / régimen626");
                Paragraph state = section.AddParagraph(snapshot.State); state.Format.Font.Bold = true; state.Format.Font.Color = new Color(149, 68, 23);
            }
            else section.AddParagraph(table.Name, "Heading1");
            // The first row holds the column headings, and the data rows follow it.
            object[][] rows = PdfRows(table);
            // cols holds indexes into heads and into each data row. In the loops below, c is the
            // PDF column and cols[c] is the source column.
            string[] heads = rows[0].Select(v => v?.ToString() ?? "").ToArray(); int[] cols = Columns(table.Name, heads);
            // "Periodo sin fecha exacta" stays only if some data row has non-empty text in it. If
            // every value is null or empty, the column is dropped.
            if (table.Name == "IVA detalle") cols = cols.Where(i => heads[i] != "Periodo sin fecha exacta" || rows.Skip(1).Any(r => r[i]?.ToString()?.Length > 0)).ToArray();
            // The four PUE payment columns stay only if at least one data row has a non-null,
            // non-empty value in them.
            if (table.Name == "Revisión fuentes") cols = cols.Where(i => heads[i] is not ("Fecha cobro/pago PUE" or "Pago PUE completo" or "Tipo cambio pago PUE" or "Periodo cobro/pago PUE") || rows.Skip(1).Any(r => r[i] != null && r[i]?.ToString() != "")).ToArray();
            List<string> notes = [];
            // A table with headings only prints this note instead of an empty table.
            if (rows.Length == 1) section.AddParagraph("Sin registros documentales seleccionados. Esto no equivale a un cero fiscal.");
            else
            {
                Table pdfTable = section.AddTable();
                pdfTable.Borders.Color = new Color(212, 224, 230);
                pdfTable.Borders.Width = .35;
                // With more than eight visible columns the font shrinks from 8.2 to 7.5.
                pdfTable.Format.Font.Size = cols.Length > 8 ? 7.5 : 8.2;
                pdfTable.Format.SpaceAfter = 2;
                pdfTable.Format.SpaceBefore = 1;
                pdfTable.Rows.LeftIndent = 0;
                pdfTable.TopPadding = Unit.FromMillimeter(1); pdfTable.BottomPadding = Unit.FromMillimeter(1);
                double[] weights = cols.Select(i => Weight(heads[i])).ToArray();
                // Column widths share the 273 mm of usable landscape A4 width (297 minus two 12 mm
                // margins) in proportion to their weights. For example, weights 2.6, 1.5 and 1.5
                // give about 126.8, 73.1 and 73.1 mm.
                double[] widths = weights.Select(w => 273 * w / weights.Sum()).ToArray();
                foreach (double width in widths) pdfTable.AddColumn(Unit.FromMillimeter(width));
                Row headerRow = pdfTable.AddRow(); headerRow.HeadingFormat = true; headerRow.Shading.Color = new Color(16, 59, 82);
                headerRow.Format.Font.Color = Colors.White; headerRow.Format.Font.Bold = true;
                // Unbroken heading text wraps at a length tied to the column width, never below 16
                // characters. A 73.1 mm column gives (int)51.17 = 51 characters.
                for (int c = 0; c < cols.Length; c++) headerRow[c].AddParagraph(BreakTokens(heads[cols[c]], Math.Max(16, (int)(widths[c] * .7))));
                foreach (object?[] data in rows.Skip(1))
                {
                    Row row = pdfTable.AddRow(); row.VerticalAlignment = VerticalAlignment.Top;
                    // The header row is counted in Rows, so the check runs after AddRow and shades
                    // every other data row, starting with the first.
                    if (pdfTable.Rows.Count % 2 == 0) row.Shading.Color = new Color(243, 247, 249);
                    for (int c = 0; c < cols.Length; c++)
                    {
                        // A row shorter than the headings yields null here, which Format renders
                        // as "Pendiente / sin dato".
                        int col = cols[c]; object? value = data.ElementAtOrDefault(col);
                        string text = Format(value, heads[col], data);
                        // Cell text over 450 characters moves to a numbered note printed after the
                        // table. The note is labelled with the heading and the row's first cell.
                        if (text.Length > 450) { notes.Add(heads[col] + " / " + data.ElementAtOrDefault(0) + ": " + text); text = "Nota " + notes.Count + "; texto íntegro al final de esta sección."; }
                        Paragraph paragraph = row[c].AddParagraph(BreakTokens(text, Math.Max(16, (int)(widths[c] * .72))));
                        // Alignment follows the runtime type, so numbers held as strings stay
                        // left-aligned.
                        if (value is decimal or int or long) paragraph.Format.Alignment = ParagraphAlignment.Right;
                        if (value is null) { paragraph.Format.Font.Color = Colors.Gray; paragraph.Format.Font.Italic = true; }
                    }
                }
                // Columns hides these UUID columns, so this pointer is added whenever the source
                // table has any of them.
                if (heads.Any(h => h is "UUIDs" or "UUID facturas" or "UUID complementos")) section.AddParagraph("Detalle de UUID en Trazabilidad importes, Documentos, Pagos FechaPago y Excel; los totales no sustituyen los originales.");
                if (table.Name == "Resumen obligaciones")
                {
                    section.AddParagraph("Datos/revisiones faltantes: ver Pendientes y Revisión fuentes. Propuesta previa no aprobada permanece separada del pago revisable y del total.");
                    // Reads column 7 by position. Each row whose value there is a string is
                    // printed below the table as "first cell: text".
                    foreach (object?[] r in rows.Skip(1).Where(r => r.ElementAtOrDefault(7) is string)) section.AddParagraph(BreakTokens(r[0] + ": " + r[7], 85));
                }
                // Version and Fuente are hidden from this table by Columns and are printed once
                // here, taken from the first data row.
                if (table.Name == "IVA precarga comparacion")
                    foreach (string h in new[] { "Version", "Fuente" })
                    {
                        int at = Array.IndexOf(heads, h);
                        if (at >= 0) section.AddParagraph(BreakTokens(h + ": " + rows[1][at], 85));
                    }
                // Numbers start at 1 and match the "Nota n" placeholders, because notes.Count
                // right after Add equals the note's index plus one.
                foreach ((string text, int index) in notes.Select((n, i) => (n, i))) section.AddParagraph("Nota " + (index + 1) + ". " + BreakTokens(text, 85));
                // Printed only when the cover table has data rows, since this runs inside the
                // branch that builds a table.
                if (table.Name == "Portada y alcance") section.AddParagraph("Organización: ingresos y egresos separados; impuestos y pagos por sus UUID; nómina separada del ISR propio. El Excel conserva bitácora completa y huellas. Este PDF omite la bitácora técnica duplicada, CURP, NSS y sellos/certificados; incluye cifras, capturas, ajustes, motivos y trazas vigentes. Los impuestos por concepto equivalentes se agrupan por UUID, fuente, tipo, tasa y fecha, con cantidad de renglones. El detalle completo y auditoría de importaciones se conservan en Excel.");
            }
        }
        // The true argument selects Unicode text encoding, which the accented Spanish text needs.
        PdfDocumentRenderer renderer = new(true) { Document = document };
        renderer.RenderDocument();
        // The page limit can only be checked after the full render, so an oversized report throws
        // before Save and never becomes a truncated file.
        if (renderer.PdfDocument.PageCount > 350) throw new InvalidOperationException("Reporte supera350páginas; reduzca fuentes o exporte Excel. No se publica un PDF recortado.");
        // Passing false leaves the destination stream open for the caller.
        renderer.PdfDocument.Save(destination, false);
    }
    /// <summary>
    /// Leaves tables other than "IVA detalle", or tables without data rows or without both amount
    /// columns, as copied by CopyRows. Otherwise it merges data rows that are equal in every other
    /// column, sums Base MXN and Importe MXN, and appends a "Renglones XML" count. For example, two
    /// rows that are equal apart from bases of 100 and 50 become one row with base 150 and count 2.
    /// </summary>
    static object[][] PdfRows(Pm601ReportTable table)
    {
        object[][] rows = table.CopyRows();
        if (table.Name != "IVA detalle" || rows.Length < 2) return rows;
        string[] heads = rows[0].Select(v => v?.ToString() ?? "").ToArray();
        int basis = Array.IndexOf(heads, "Base MXN"), amount = Array.IndexOf(heads, "Importe MXN");
        if (basis < 0 || amount < 0) return rows;
        int[] key = Enumerable.Range(0, heads.Length).Where(i => i != basis && i != amount).ToArray();
        // Serializing the key cells to JSON makes equal values group together even when they are
        // distinct object instances. Groups keep the order of their first appearance.
        var grouped = rows.Skip(1).GroupBy(r => System.Text.Json.JsonSerializer.Serialize(key.Select(i => r[i]).ToArray()));
        // The new count heading gets weight 1 in Weight.
        List<object?[]> output = [[.. rows[0], "Renglones XML"]];
        foreach (var group in grouped)
        {
            object?[] row = [.. group.First()]; int[] sums = [basis, amount];
            // If any row in the group is null in that column, the merged value is null rather than
            // a partial sum.
            foreach (int i in sums) row[i] = group.Any(r => r[i] == null) ? null : group.Sum(r => Convert.ToDecimal(r[i], CultureInfo.InvariantCulture));
            output.Add([.. row, group.Count()]);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Unlisted names fall to 21, which puts them after every listed table.
    /// </summary>
    static int Order(string name) => name switch
    {
        "Portada y alcance" => 0, "Resumen documental" => 1, "Resumen obligaciones" => 2, "Ingresos" => 3, "Ingresos y ajustes" => 4, "Egresos recibidos" => 5, "Cruces pagos resumen" => 6, "Cruces IVA resumen" => 7, "Pagos FechaPago" => 8, "IVA precarga comparacion" => 9, "Determinación IVA" => 10, "IVA detalle" => 11, "Nómina emitida" => 12, "Retenciones y ajustes" => 13, "Pendientes" => 14, "Notas y relaciones" => 15, "Revisión fuentes" => 16, "Reglas y revisión" => 17, "Trazabilidad importes" => 18, "IVA precarga motivos" => 19, "Documentos" => 20, _ => 21
    };
    /// <summary>
    /// Returns the source indexes of the columns to show, in their original order. Headings
    /// containing CURP, NSS, SHA, Certificado or Sello, compared case-insensitively, are removed
    /// for every table, as are the UUID list columns and Archivo. The checks after that remove more
    /// columns for specific tables.
    /// </summary>
    static int[] Columns(string name, string[] headings)
    {
        var selected = Enumerable.Range(0, headings.Length).Where(i => !(new[] { "CURP", "NSS", "SHA", "Certificado", "Sello" }.Any(term => headings[i].Contains(term, StringComparison.OrdinalIgnoreCase)) || (headings[i] is "UUIDs" or "UUID facturas" or "UUID complementos" or "Archivo")));
        if (name == "IVA detalle") selected = selected.Where(i => headings[i] is not ("IdDocumento" or "Moneda original"));
        if (name == "Resumen obligaciones") selected = selected.Where(i => headings[i] is not ("Fórmula" or "Pendientes / motivo"));
        if (name == "IVA precarga comparacion") selected = selected.Where(i => headings[i] is not ("Version" or "Fuente"));
        if (name is ("Ingresos" or "Egresos recibidos" or "Documentos")) selected = selected.Where(i => headings[i] is not ("TipoCambio XML" or "Sentido" or "Tipo") && !(name == "Ingresos" && headings[i] == "RFC emisor") && !(name == "Egresos recibidos" && headings[i] == "RFC receptor"));
        if (name == "Revisión fuentes") selected = selected.Where(i => headings[i] is not ("Emisión" or "Subtotal XML" or "Descuento XML" or "Moneda" or "Método pago" or "Forma pago" or "Uso CFDI"));
        return [.. selected];
    }
    /// <summary>
    /// Relative column width, where the first matching test wins. "Motivo revisión" gets 4.8
    /// because the exact "Revisión" test fails but it contains "Motivo". "Tipo cambio" matches none
    /// of the tests and gets 1.5.
    /// </summary>
    static double Weight(string heading) => heading is "Base MXN" or "Importe MXN" ? 2.6 : heading == "Revisión" ? 3.5 : heading == "Renglones XML" ? 1 : heading is "Tipo" or "Impuesto" or "Factor" or "Tasa" ? 1.2 : new[] { "Motivo", "Criterio", "Información", "Valor", "revisión pendiente" }.Any(s => heading.Contains(s, StringComparison.OrdinalIgnoreCase)) ? 4.8 : heading.Contains("UUID", StringComparison.OrdinalIgnoreCase) || heading == "IdDocumento" ? 3.5 : heading.Contains("Concepto") || heading.Contains("Obligaci") || heading.Contains("Contraparte") ? 3.2 : heading.Contains("Nombre") || heading.Contains("Trabajador") || heading.Contains("Fuente") ? 3 : heading.Contains("Fecha") || heading.Contains("Emisión") ? 2 : 1.5;
    /// <summary>
    /// Renders null as "Pendiente / sin dato" and an empty string as "Sin captura". Rates, exchange
    /// rates, equivalences and rows whose first cell is "COEFFICIENT" print with invariant digits
    /// and no grouping. Under MXN headings a value gets "$" and es-MX grouping, so 1234.5 under
    /// "Base MXN" becomes "$1,234.50".
    /// </summary>
    public static string Format(object? value, string heading, object?[] row) => value is null ? "Pendiente / sin dato" : value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : value is bool b ? b ? "Sí" : "No" : value is decimal m ? heading.Contains("Tasa") || heading.Contains("TipoCambio") || heading.Contains("Tipo cambio") || heading.Contains("Equivalencia") || row.ElementAtOrDefault(0)?.ToString() == "COEFFICIENT" ? m.ToString("0.############################", CultureInfo.InvariantCulture) : heading.Contains("MXN", StringComparison.OrdinalIgnoreCase) ? "$" + m.ToString("#,##0.00##########################", Mx) : m.ToString("#,##0.00##########################", Mx) : value?.ToString() is { Length: > 0 } o ? o : "Sin captura";
    /// <summary>
    /// Inserts a line break whenever a run of non-whitespace characters would exceed maximum, so
    /// long tokens such as identifiers can wrap. Whitespace resets the count. With maximum 3,
    /// "ABCDEFG" becomes "ABC\nDEF\nG".
    /// </summary>
    static string BreakTokens(string value, int maximum)
    {
        System.Text.StringBuilder output = new();
        int run = 0;
        foreach (char c in value) { if (char.IsWhiteSpace(c)) run = 0; else if (++run > maximum) { output.Append('\n'); run = 1; } output.Append(c); }
        return output.ToString();
    }
}
