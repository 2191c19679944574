/*
 * Renders a Rental606Snapshot's report tables into a paginated A4 landscape PDF and writes it to a
 * caller-supplied stream. Export filters and orders the snapshot tables, and Expand splits wide
 * ones into column groups that all keep the first column. Each resulting table then gets its own
 * section with letterhead, footer and heading. PdfRows merges "IVA detalle" rows, Columns and
 * Weight choose which columns print and how wide they are, and Format plus BreakTokens turn each
 * cell value into wrapping text. Cell text that is too long moves into numbered notes at the end
 * of its section, and a render above 350 pages throws instead of being saved.
 */
namespace ControlCfdiFiscal.Services;

using System.Globalization;
using System.Text;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Rental606;
using global::PdfSharp.Pdf;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;

public static class Rental606PdfRenderer
{
    /// <summary>
    /// Written into the document Subject metadata and into every section footer, so a printed page
    /// identifies its layout.
    /// </summary>
    public const string TemplateVersion = "RENT606-REPORTE-PDF-1";
    /// <summary>
    /// Used only for money-style decimals in Format; dates and full-precision numbers use the
    /// invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// Nothing is written to destination until rendering and the page-limit check have both
    /// succeeded, so an exception leaves the stream untouched.
    /// </summary>
    public static void Export(Stream destination, Rental606Snapshot snapshot)
    {
        LicensingAccess.RequirePdfOrPrint();
        var document = new Document { Info = { Title = $"{snapshot.ModuleLabel} | {snapshot.Rfc} | {snapshot.Period}", Author = "Control CFDI Integral", Subject = $"{TemplateVersion} | {snapshot.State} | {snapshot.Rules}" } };
        // Changing the document-level Normal and Heading1 styles makes every section inherit these
        // fonts; KeepWithNext keeps a section title on the same page as the table after it.
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Arial"; normal.Font.Size = Unit.FromPoint(8.5); normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(4);
        var heading = document.Styles["Heading1"]!;
        heading.Font.Size = Unit.FromPoint(15); heading.Font.Color = new Color(16, 59, 82);
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.SpaceAfter = Unit.FromPoint(8);
        // Sections are filtered and ordered by their exact names before splitting. The local
        // history and import tables are never printed.
        var sections = Expand(snapshot.Tables.Where(t => t.Name is not ("Historial local" or "Importaciones")).OrderBy(t => Order(t.Name))).ToArray();
        // Fetched once and reused for every section header.
        var letterhead = OfficeReportBrand.Current();
        foreach (var table in sections)
        {
            var section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4; section.PageSetup.Orientation = Orientation.Landscape;
            section.PageSetup.LeftMargin = Unit.FromMillimeter(12); section.PageSetup.RightMargin = Unit.FromMillimeter(12);
            section.PageSetup.TopMargin = Unit.FromMillimeter(15); section.PageSetup.BottomMargin = Unit.FromMillimeter(15);
            // 273 is the printable width in millimetres: a 297 mm A4 landscape page minus the two
            // 12 mm margins. Column widths are scaled to the same figure further down.
            OfficePdfLetterhead.Header(section, letterhead, $"{snapshot.Rfc}  |  {snapshot.Period}  |  {snapshot.ModuleLabel}  |  {snapshot.State}", 273);
            var footer = section.Footers.Primary.AddParagraph($"Importador v14 · {TemplateVersion} · {snapshot.GeneratedUtc:yyyy-MM-dd HH:mm 'UTC'}  |  Página ");
            footer.AddPageField(); footer.AddText(" de "); footer.AddNumPagesField(); footer.Format.Font.Size = Unit.FromPoint(7);

            // The cover table gets a title block with company, RFC, period and state in place of
            // its own name. Its data rows are still printed below like any other table.
            if (table.Name == "Portada y alcance")
            {
                section.AddParagraph("PAPEL DE TRABAJO FISCAL", "Heading1");
                var company = section.AddParagraph(snapshot.Company);
                company.Format.Font.Size = Unit.FromPoint(18); company.Format.Font.Bold = true;
                section.AddParagraph($"RFC {snapshot.Rfc}  •  {snapshot.Period}  •  {snapshot.ModuleLabel} / régimen606");
                var state = section.AddParagraph(snapshot.State); state.Format.Font.Bold = true; state.Format.Font.Color = new Color(149, 68, 23);
            }
            else section.AddParagraph(table.Name, "Heading1");

            // Index 0 is the header row, so every table must carry at least that row.
            var rows = PdfRows(table);
            var headings = rows[0].Select(v => v?.ToString() ?? "").ToArray();
            // Holds indexes into the original headings, so output position i reads source column
            // columns[i]; headings, values and widths are all looked up through it.
            var columns = Columns(table.Name, headings);
            // Keeps "Periodo sin fecha exacta" only when at least one data row has non-empty text
            // there; if every row holds null or "", the column disappears.
            if (table.Name == "IVA detalle")
                columns = columns.Where(i => headings[i] != "Periodo sin fecha exacta" || rows.Skip(1).Any(r => r[i]?.ToString() is { Length: > 0 })).ToArray();
            // The PUE payment columns follow the same rule: they print only if some row has a
            // non-empty value.
            if (table.Name == "Revisión fuentes")
                columns = columns.Where(i => !new[] { "Fecha cobro/pago PUE", "Pago PUE completo", "Tipo cambio pago PUE", "Periodo cobro/pago PUE" }.Contains(headings[i]) || rows.Skip(1).Any(r => r[i] != null && r[i]?.ToString() != "")).ToArray();
            var notes = new List<string>();
            // A header row alone means no data, so a notice replaces the table and none of the
            // trailing notes or paragraphs are added.
            if (rows.Length == 1)
                section.AddParagraph("Sin registros documentales seleccionados. Esto no equivale a un cero fiscal.");
            else
            {
                var pdfTable = section.AddTable();
                pdfTable.Borders.Color = new Color(212, 224, 230); pdfTable.Borders.Width = Unit.FromPoint(.35);
                // The font shrinks slightly once more than eight columns remain after filtering.
                pdfTable.Format.Font.Size = Unit.FromPoint(columns.Length > 8 ? 7.5 : 8.2);
                pdfTable.Format.SpaceAfter = Unit.FromPoint(2); pdfTable.Format.SpaceBefore = Unit.FromPoint(1);
                pdfTable.Rows.LeftIndent = Unit.Zero; pdfTable.TopPadding = Unit.FromMillimeter(1); pdfTable.BottomPadding = Unit.FromMillimeter(1);
                // Widths are proportional to the weights. For example, weights 2.6, 2.6 and 4.8
                // sum to 10 and give about 71, 71 and 131 mm.
                var weights = columns.Select(i => Weight(headings[i])).ToArray();
                var widths = weights.Select(w => 273 * w / weights.Sum()).ToArray();
                // Full tax/payment models are laid out automatically over fixed A4 landscape pages
                // with bounded column groups and repeated headers; no browser print dialog is used.
                foreach (var width in widths) pdfTable.AddColumn(Unit.FromMillimeter(width));
                // HeadingFormat repeats this row at the top of every page the table spans.
                var head = pdfTable.AddRow(); head.HeadingFormat = true; head.Shading.Color = new Color(16, 59, 82); head.Format.Font.Color = Colors.White; head.Format.Font.Bold = true;
                // The break length is about 0.7 characters per millimetre, with a floor of 16. A
                // 20 mm column gives 14, which is raised to 16.
                for (var i = 0; i < columns.Length; i++) head.Cells[i].AddParagraph(BreakTokens(headings[columns[i]], Math.Max(16, (int)(widths[i] * .7))));
                foreach (var source in rows.Skip(1))
                {
                    var row = pdfTable.AddRow(); row.VerticalAlignment = VerticalAlignment.Top;
                    // Rows.Count already includes the header, so the first data row (count 2) is
                    // shaded and shading then alternates.
                    if (pdfTable.Rows.Count % 2 == 0) row.Shading.Color = new Color(243, 247, 249);
                    for (var i = 0; i < columns.Length; i++)
                    {
                        var c = columns[i];
                        // A row shorter than the header yields null here, which Format prints as
                        // the pending marker.
                        var value = source.ElementAtOrDefault(c);
                        var text = Format(value, headings[c], source);
                        // Text over 450 characters becomes a numbered placeholder. The note keeps
                        // the heading and the row's first value so it can be traced, and its
                        // number equals notes.Count, which matches the numbering printed later.
                        if (text.Length > 450) { notes.Add($"{headings[c]} / {source.ElementAtOrDefault(0)}: {text}"); text = $"Nota {notes.Count}; texto íntegro al final de esta sección."; }
                        var paragraph = row.Cells[i].AddParagraph(BreakTokens(text, Math.Max(16, (int)(widths[i] * .72))));
                        // Alignment follows the raw value type, not the formatted text, so numeric
                        // strings stay left-aligned. Null cells are greyed and italic to mark
                        // missing data.
                        if (value is decimal or int or long) paragraph.Format.Alignment = ParagraphAlignment.Right;
                        if (value is null) { paragraph.Format.Font.Color = Colors.Gray; paragraph.Format.Font.Italic = true; }
                    }
                }
                // Columns removes these UUID headings from every table, so this line points the
                // reader to where the identifiers appear.
                if (headings.Any(h => h is "UUIDs" or "UUID facturas" or "UUID complementos")) section.AddParagraph("Detalle de UUID en Trazabilidad importes, Documentos, Pagos FechaPago y Excel; los totales no sustituyen los originales.");
                if (table.Name == "Resumen obligaciones")
                {
                    section.AddParagraph("Datos/revisiones faltantes: ver Pendientes y Revisión fuentes. Propuesta previa no aprobada permanece separada del pago revisable y del total.");
                    // Takes the eighth source value by position. Each row holding a string there
                    // gets a "first value: text" paragraph under the table.
                    foreach (var row in rows.Skip(1).Where(r => r.ElementAtOrDefault(7) is string)) section.AddParagraph(BreakTokens($"{row[0]}: {row[7]}", 85));
                }
                // Version and Fuente are dropped from this table by Columns and printed once here
                // from the first data row. That row exists because this branch requires data rows.
                if (table.Name == "IVA precarga comparacion") foreach (var metadataHeading in new[] { "Version", "Fuente" }) { var i = Array.IndexOf(headings, metadataHeading); if (i >= 0) section.AddParagraph(BreakTokens($"{metadataHeading}: {rows[1][i]}", 85)); }
                foreach (var item in notes.Select((n, i) => (n, i))) section.AddParagraph($"Nota {item.i + 1}. {BreakTokens(item.n, 85)}");
                if (table.Name == "Portada y alcance")
                    section.AddParagraph("Este PDF muestra importes, capturas, ajustes, motivos y fuentes del expediente606. El Excel conserva el detalle de hojas y el historial local; ninguno confirma vigencia, presentación ni aprobación SAT.");
            }
        }
        // The true argument selects Unicode text output, so accented Spanish text renders.
        var renderer = new PdfDocumentRenderer(true) { Document = document }; renderer.RenderDocument();
        // The check runs on the fully rendered document, before Save, so an oversized report is
        // rejected whole.
        if (renderer.PdfDocument.PageCount > 350) throw new InvalidOperationException("Reporte supera350páginas; reduzca fuentes o exporte Excel. No se publica un PDF recortado.");
        // Leave the destination open after PdfSharp finishes so the exporter can
        // synchronously verify, archive, and only then publish the complete file.
        renderer.PdfDocument.Save(destination, false);
    }
    /// <summary>
    /// Only an "IVA detalle" table with data rows and both amount columns is reshaped; every other
    /// table is returned as copied. Rows that match in every column except Base MXN and Importe MXN
    /// merge into one row. Example: two such rows with Base 100 and 50 become one row with Base 150
    /// and a "Renglones XML" count of 2.
    /// </summary>
    private static object[][] PdfRows(Pm601ReportTable table)
    {
        var rows = table.CopyRows();
        if (table.Name != "IVA detalle" || rows.Length < 2) return rows;
        var headings = rows[0].Select(v => v?.ToString() ?? "").ToArray();
        var basis = Array.IndexOf(headings, "Base MXN"); var amount = Array.IndexOf(headings, "Importe MXN"); if (basis < 0 || amount < 0) return rows;
        var key = Enumerable.Range(0, headings.Length).Where(i => i != basis && i != amount).ToArray();
        // The group key is the JSON text of all non-amount values, so values count as equal when
        // they serialise identically.
        var groups = rows.Skip(1).GroupBy(r => System.Text.Json.JsonSerializer.Serialize(key.Select(i => r[i]).ToArray()));
        // The header gains the count column. GroupBy keeps groups in the order their first row
        // appears.
        object[][] result = [[.. rows[0], "Renglones XML"]];
        foreach (var group in groups)
        {
            var first = group.First().ToArray();
            foreach (var i in new[] { basis, amount })
                first[i] = group.Any(r => r[i] is null) ? null : group.Sum(r => Convert.ToDecimal(r[i], CultureInfo.InvariantCulture));
            result = [.. result, [.. first, group.Count()]];
        }
        return result;
    }
    /// <summary>
    /// Tables with nine or fewer columns pass through unchanged. Wider ones split the non-first
    /// columns into chunks of eight, each prefixed with column 0. For example, 20 columns give
    /// chunks of 8, 8 and 3 named "— 1/3" to "— 3/3". Results are produced lazily, and Export
    /// materialises them with ToArray.
    /// </summary>
    private static IEnumerable<Pm601ReportTable> Expand(IEnumerable<Pm601ReportTable> tables)
    {
        foreach (var table in tables)
        {
            var rows = table.CopyRows(); if (rows[0].Length <= 9) { yield return table; continue; }
            var groups = Enumerable.Range(1, rows[0].Length - 1).Chunk(8).ToArray();
            foreach (var (columnsInGroup, index) in groups.Select((g, i) => (g, i)))
            {
                var columns = new[] { 0 }.Concat(columnsInGroup).ToArray();
                yield return new Pm601ReportTable($"{table.Name} — {index + 1}/{groups.Length}", rows.Select(r => columns.Select(c => r[c]).ToArray()));
            }
        }
    }
    /// <summary>
    /// Unlisted names get 21 and sort last; because OrderBy is stable, tables with the same rank
    /// keep their snapshot order.
    /// </summary>
    private static int Order(string name) => name switch { "Portada y alcance" => 0, "Resumen documental" => 1, "Resumen obligaciones" => 2, "Ingresos" => 3, "Ingresos y ajustes" => 4, "Egresos recibidos" => 5, "Cruces pagos resumen" => 6, "Cruces IVA resumen" => 7, "Pagos FechaPago" => 8, "IVA precarga comparacion" => 9, "Determinación IVA" => 10, "IVA detalle" => 11, "Nómina emitida" => 12, "Retenciones y ajustes" => 13, "Pendientes" => 14, "Notas y relaciones" => 15, "Revisión fuentes" => 16, "Reglas y revisión" => 17, "Trazabilidad importes" => 18, "IVA precarga motivos" => 19, "Documentos" => 20, _ => 21 };
    /// <summary>
    /// Returns the indexes of the columns to print. For every table, a heading is dropped if it
    /// contains a listed term anywhere, ignoring case (for example "SHA256"), or if it exactly
    /// matches a UUID or Archivo heading. Per-table exact-name exclusions follow.
    /// </summary>
    private static int[] Columns(string name, string[] headings)
    {
        IEnumerable<int> values = Enumerable.Range(0, headings.Length);
        values = values.Where(i => !new[] { "CURP", "NSS", "SHA", "Certificado", "Sello" }.Any(term => headings[i].Contains(term, StringComparison.OrdinalIgnoreCase)) && headings[i] is not ("UUIDs" or "UUID facturas" or "UUID complementos" or "Archivo"));
        if (name == "IVA detalle") values = values.Where(i => headings[i] is not ("IdDocumento" or "Moneda original"));
        if (name == "Resumen obligaciones") values = values.Where(i => headings[i] is not ("Fórmula" or "Pendientes / motivo"));
        if (name == "IVA precarga comparacion") values = values.Where(i => headings[i] is not ("Version" or "Fuente"));
        if (name is "Ingresos" or "Egresos recibidos" or "Documentos") values = values.Where(i => headings[i] is not ("TipoCambio XML" or "Sentido" or "Tipo") && !(name == "Ingresos" && headings[i] == "RFC emisor") && !(name == "Egresos recibidos" && headings[i] == "RFC receptor"));
        if (name == "Revisión fuentes") values = values.Where(i => headings[i] is not ("Emisión" or "Subtotal XML" or "Descuento XML" or "Moneda" or "Método pago" or "Forma pago" or "Uso CFDI"));
        return values.ToArray();
    }
    /// <summary>
    /// The first matching arm wins, so order matters: "Tipo" gets 1.2 before the Fecha test runs.
    /// Any other heading without "Fecha" or "Emisión" gets 1.5, and the rest get 2.
    /// </summary>
    private static double Weight(string heading) => heading switch
    {
        "Base MXN" or "Importe MXN" => 2.6, "Revisión" => 3.5, "Renglones XML" => 1,
        _ when heading is "Tipo" or "Impuesto" or "Factor" or "Tasa" => 1.2,
        _ when new[] { "Motivo", "Criterio", "Información", "Valor", "Pendientes", "Ruta", "revisión pendiente" }.Any(s => heading.Contains(s, StringComparison.OrdinalIgnoreCase)) => 4.8,
        _ when heading.Contains("UUID", StringComparison.OrdinalIgnoreCase) || heading == "IdDocumento" => 3.5,
        _ when heading.Contains("Concepto") || heading.Contains("Obligaci") || heading.Contains("Contraparte") => 3.2,
        _ when heading.Contains("Nombre") || heading.Contains("Trabajador") || heading.Contains("Fuente") => 3.0,
        _ when !heading.Contains("Fecha") && !heading.Contains("Emisión") => 1.5,
        _ => 2
    };
    /// <summary>
    /// Only decimals get numeric formatting; an int prints through plain ToString, so 1234 stays
    /// "1234". Rate and exchange headings, and rows whose first value is "COEFFICIENT", print in
    /// full precision without grouping, so 0.160000 under "Tasa" prints "0.16". Other decimals get
    /// Mexican grouping with at least two decimals, plus "$" when the heading contains MXN: 1234.5
    /// under "Importe MXN" prints "$1,234.50".
    /// </summary>
    public static string Format(object? value, string heading, object[] row)
    {
        if (value is null) return "Pendiente / sin dato"; if (value is DateTime d) return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        if (value is bool b) return b ? "Sí" : "No"; if (value is not decimal n) { var plain = value.ToString(); return string.IsNullOrEmpty(plain) ? "Sin captura" : plain; } if (heading.Contains("Tasa") || heading.Contains("TipoCambio") || heading.Contains("Tipo cambio") || heading.Contains("Equivalencia") || row.ElementAtOrDefault(0)?.ToString() == "COEFFICIENT") return n.ToString("0.############################", CultureInfo.InvariantCulture);
        var text = n.ToString("#,##0.00##########################", Mx); return heading.Contains("MXN", StringComparison.OrdinalIgnoreCase) ? $"${text}" : text;
    }
    // Insert a line break once a token without whitespace exceeds the maximum length,
    // so a prolonged UUID/path/note can wrap inside a cell instead of overflowing an adjacent column.
    private static string BreakTokens(string value, int maximum)
    {
        var result = new StringBuilder(); var current = 0;
        foreach (var character in value)
        {
            // The break goes before the character that exceeds the limit, and counting restarts at
            // 1. With maximum 16, a 40-character token splits into 16, 16 and 8. Existing newlines
            // count as whitespace and reset the counter.
            if (char.IsWhiteSpace(character)) current = 0; else if (++current > maximum) { result.Append('\n'); current = 1; }
            result.Append(character);
        }
        return result.ToString();
    }
}
