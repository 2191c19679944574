/*
 * Renders a platform snapshot into a landscape A4 PDF, after a licensing check. Local history and
 * import tables are dropped and the rest are sorted into a fixed section order. Tables with more
 * than nine columns are split into parts that repeat the first column, and every resulting table
 * gets its own section with letterhead, footer and page numbers. Within a section, columns are
 * filtered by heading, widths are shared out over 273 mm by heading weight, and long unbroken
 * tokens are wrapped. Cells longer than 450 characters become numbered notes printed after the
 * table. The whole document is rendered in memory and refused above 350 pages before anything is
 * written to the destination stream.
 */
using System.IO;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Platforms;

namespace ControlCfdiFiscal.Services;

public static class PlatformPdfRenderer
{
    public const string TemplateVersion = "PLAT625-REPORTE-PDF-1";
    public static void Export(Stream destination, PlatformSnapshot snapshot)
    {
        LicensingAccess.RequirePdfOrPrint();
        var document = new MigraDocCore.DocumentObjectModel.Document();
        document.Info.Title = snapshot.ModuleLabel + " | " + snapshot.Rfc + " | " + snapshot.Period;
        document.Info.Author = "Control CFDI Integral";
        document.Info.Subject = TemplateVersion + " | " + snapshot.State + " | " + snapshot.Rules;
        var normal = document.Styles["Normal"]!;
        normal.Font.Name = "Arial"; normal.Font.Size = 8.5;
        normal.ParagraphFormat.SpaceAfter = 4;
        var heading = document.Styles["Heading1"]!;
        heading.Font.Size = 15;
        heading.Font.Color = new MigraDocCore.DocumentObjectModel.Color(16,59,82);
        heading.ParagraphFormat.KeepWithNext = true;
        heading.ParagraphFormat.SpaceAfter = 8;
        // The local history and import tables are dropped first, then sections are sorted by their
        // fixed order, then wide tables are split.
        var tables = Expand(snapshot.Tables.Where(t => t.Name is not "Historial local" and not "Importaciones")
            .OrderBy(t => Order(t.Name))).ToArray();
        // Branding is read once and reused for the header of every section.
        var PdfBranding = ControlCfdiFiscal.Core.OfficeReportBrand.Current();
        foreach (var table in tables)
        {
            var section = document.AddSection();
            section.PageSetup.PageFormat = MigraDocCore.DocumentObjectModel.PageFormat.A4;
            section.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Landscape;
            section.PageSetup.LeftMargin = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(12);
            section.PageSetup.RightMargin = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(12);
            section.PageSetup.TopMargin = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(15);
            section.PageSetup.BottomMargin = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(15);
            // 273 mm is the printable width: 297 mm landscape A4 minus two 12 mm margins. Column
            // widths below share out the same figure.
            OfficePdfLetterhead.Header(section, PdfBranding,
                snapshot.Rfc + "  |  " + snapshot.Period + "  |  " + snapshot.ModuleLabel + "  |  " + snapshot.State,
                273);
            var footer = section.Footers.Primary.AddParagraph("Importador v14 · " + TemplateVersion + " · " + snapshot.GeneratedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'") + "  |  Página ");
            footer.AddPageField(); footer.AddText(" de "); footer.AddNumPagesField();
            footer.Format.Font.Size = 7;
            // The cover section replaces the plain heading with the title, company name,
            // RFC/period line and a highlighted state.
            if (table.Name == "Portada y alcance")
            {
                section.AddParagraph("PAPEL DE TRABAJO FISCAL", "Heading1");
                var company = section.AddParagraph(snapshot.Company);
                company.Format.Font.Size = 18; company.Format.Font.Bold = true;
                section.AddParagraph("RFC " + snapshot.Rfc + "  •  " + snapshot.Period + "  •  " + snapshot.ModuleLabel + " / régimen625");
                var state = section.AddParagraph(snapshot.State);
                state.Format.Font.Bold = true;
                state.Format.Font.Color = new MigraDocCore.DocumentObjectModel.Color(149,68,23);
            }
            else section.AddParagraph(table.Name, "Heading1");
            var rows = PdfRows(table);
            // The first row of every table holds the headings, and null headings become empty
            // strings so the name checks below can compare them.
            var headings = rows[0].Select(v => v?.ToString() ?? "").ToArray();
            var columns = Columns(table.Name, headings);
            // The "Periodo sin fecha exacta" column survives only when at least one data row has
            // non-empty text in it.
            if (table.Name == "IVA detalle")
                columns = columns.Where(i => headings[i] != "Periodo sin fecha exacta" || rows.Skip(1)
                    .Any(r => r[i]?.ToString() is { Length: > 0 })).ToArray();
            // The four PUE payment columns are kept only if some data row has a non-null,
            // non-empty value in them.
            if (table.Name == "Revisión fuentes")
                columns = columns.Where(i => headings[i] is not ("Fecha cobro/pago PUE" or "Pago PUE completo"
                    or "Tipo cambio pago PUE" or "Periodo cobro/pago PUE") || rows.Skip(1)
                    .Any(r => r[i] is not null && r[i]?.ToString() != "")).ToArray();
            var notes = new System.Collections.Generic.List<string>();
            // A table with only its heading row prints this notice instead of a grid, and none of
            // the trailing paragraphs below are added.
            if (rows.Length == 1)
                section.AddParagraph("Sin registros documentales seleccionados. Esto no equivale a un cero fiscal.");
            else
            {
                var t = section.AddTable();
                t.Borders.Color = new MigraDocCore.DocumentObjectModel.Color(212,224,230);
                t.Borders.Width = 0.35;
                // Tables with more than eight visible columns use a smaller font.
                t.Format.Font.Size = columns.Length > 8 ? 7.5 : 8.2;
                t.Format.SpaceAfter = 2; t.Format.SpaceBefore = 1;
                t.Rows.LeftIndent = MigraDocCore.DocumentObjectModel.Unit.Zero;
                t.TopPadding = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(1);
                t.BottomPadding = MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(1);
                var weights = columns.Select(i => Weight(headings[i])).ToArray();
                // Widths are proportional to the weights. For example, weights 2.6, 1.5 and 4.8
                // sum to 8.9, so the first column gets 273 × 2.6 / 8.9 ≈ 79.8 mm.
                var widths = weights.Select(w => 273 * w / weights.Sum()).ToArray();
                foreach (var width in widths)
                    t.AddColumn(MigraDocCore.DocumentObjectModel.Unit.FromMillimeter(width));
                var header = t.AddRow();
                // HeadingFormat makes MigraDoc repeat this row at the top of every page the table
                // spans.
                header.HeadingFormat = true;
                header.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(16,59,82);
                header.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.White;
                header.Format.Font.Bold = true;
                for (var c = 0; c < columns.Length; c++)
                    header[c].AddParagraph(BreakTokens(headings[columns[c]],
                        Math.Max(16, (int)(widths[c] * .7))));
                foreach (var values in rows.Skip(1))
                {
                    var row = t.AddRow();
                    row.VerticalAlignment = MigraDocCore.DocumentObjectModel.Tables.VerticalAlignment.Top;
                    // Rows.Count already includes the header, so the first data row brings it to 2
                    // and is shaded, and every other data row after it is shaded too.
                    if (t.Rows.Count % 2 == 0)
                        row.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(243,247,249);
                    for (var c = 0; c < columns.Length; c++)
                    {
                        var source = columns[c];
                        // A row shorter than the headings yields null here, which Format shows as
                        // "Pendiente / sin dato" in grey italics.
                        var raw = values.ElementAtOrDefault(source);
                        var text = Format(raw, headings[source], values);
                        // An over-long value is moved to the notes list, keyed by heading and the
                        // row's first value. The cell then shows the note's 1-based number, which
                        // is the list count after adding.
                        if (text.Length > 450)
                        { notes.Add(headings[source] + " / " + values.ElementAtOrDefault(0) + ": " + text);
                            text = "Nota " + (notes.Count) + "; texto íntegro al final de esta sección."; }
                        var paragraph = row[c].AddParagraph(BreakTokens(text, Math.Max(16, (int)(widths[c] * .72))));
                        // Alignment follows the raw value's type, so numbers are right-aligned
                        // even though they are already text.
                        if (raw is decimal or int or long) paragraph.Format.Alignment = MigraDocCore.DocumentObjectModel.ParagraphAlignment.Right;
                        if (raw is null) { paragraph.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.Gray; paragraph.Format.Font.Italic = true; }
                    }
                }
                // Columns removes the UUID columns from the grid, so this line tests the full
                // headings and points the reader to where the identifiers remain.
                if (headings.Any(h => h is "UUIDs" or "UUID facturas" or "UUID complementos"))
                    section.AddParagraph("Detalle de UUID en Trazabilidad importes, Documentos, Pagos FechaPago y Excel;" +
                        " los totales no sustituyen los originales.");
                if (table.Name == "Resumen obligaciones")
                {
                    section.AddParagraph("Datos/revisiones faltantes: ver Pendientes y Revisión fuentes. " +
                        "Propuesta previa no aprobada permanece separada del pago revisable y del total.");
                    // Rows whose value at fixed index 7 is a string get a wrapped paragraph
                    // pairing it with the row's first value.
                    foreach (var row in rows.Skip(1).Where(r => r.ElementAtOrDefault(7) is string))
                        section.AddParagraph(BreakTokens(row[0] + ": " + row[7], 85));
                }
                if (table.Name == "IVA precarga comparacion")
                    foreach (var h in new[] { "Version", "Fuente" })
                        { var i = Array.IndexOf(headings, h); if (i >= 0)
                            section.AddParagraph(BreakTokens(h + ": " + rows[1][i], 85)); }
                // Notes are numbered by list position from 1, which matches the numbers placed in
                // the cells.
                foreach (var (entry, i) in notes.Select((n, i) => (n, i)))
                    section.AddParagraph("Nota " + (i + 1) + ". " + BreakTokens(entry, 85));
                if (table.Name == "Portada y alcance") section.AddParagraph("Este PDF muestra importes, capturas, ajustes, motivos y fuentes del expediente625." +
                    " El Excel conserva el detalle de hojas y el historial local; ninguno confirma vigencia, presentación ni aprobación SAT.");
            }
        }
        var renderer = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        // Rendering the full document first is what makes the page count known; going over 350
        // pages throws before the destination receives any bytes.
        if (renderer.PdfDocument.PageCount > 350)
            throw new InvalidOperationException(
                "Reporte supera350páginas; reduzca fuentes o exporte Excel. No se publica un PDF recortado.");
        // The false argument leaves the destination stream open for the caller.
        renderer.PdfDocument.Save(destination, false);
    }
    /// <summary>
    /// For "IVA detalle" with data rows, rows that match on every column except Base MXN and
    /// Importe MXN are merged. The JSON text of the other values is the grouping key. Both amounts
    /// are summed, or become null if any row in the group has null there, and a "Renglones XML"
    /// count column is appended. Two rows equal except bases of 100 and 50 become one row with 150
    /// and a count of 2. Any other table, or one missing either amount column, is returned
    /// unchanged.
    /// </summary>
    static object?[][] PdfRows(Pm601ReportTable table)
    {
        var rows = table.CopyRows();
        if (table.Name != "IVA detalle" || rows.Length < 2) return rows;
        var oldHeadings = rows[0].Select(v => v?.ToString() ?? "").ToArray();
        var basis = Array.IndexOf(oldHeadings, "Base MXN");
        var amount = Array.IndexOf(oldHeadings, "Importe MXN");
        if (basis < 0 || amount < 0) return rows;
        var key = Enumerable.Range(0, oldHeadings.Length).Where(i => i != basis && i != amount).ToArray();
        var data = rows.Skip(1).GroupBy(r => System.Text.Json.JsonSerializer.Serialize(key.Select(i => r[i]).ToArray()));
        var result = new System.Collections.Generic.List<object?[]> { rows[0].Concat(new object?[] { "Renglones XML" }).ToArray() };
        foreach (var group in data)
        {
            // ToArray copies the first row of the group, so the sums are written into a new array.
            var first = group.First().ToArray();
            foreach (var i in new[] { basis, amount })
                first[i] = group.Any(r => r[i] is null) ? null : group.Sum(r => Convert.ToDecimal(r[i],
                    System.Globalization.CultureInfo.InvariantCulture));
            result.Add(first.Concat(new object?[] { group.Count() }).ToArray());
        }
        return result.ToArray();
    }
    /// <summary>
    /// Tables of up to nine columns pass through unchanged. Wider ones have columns 1 onward cut
    /// into chunks of eight, each preceded by column 0. Twenty columns give chunks of 8, 8 and 3,
    /// so three tables of 9, 9 and 4 columns named "Name — 1/3" to "Name — 3/3".
    /// </summary>
    static System.Collections.Generic.IEnumerable<Pm601ReportTable> Expand(
        System.Collections.Generic.IEnumerable<Pm601ReportTable> tables)
    {
        foreach (var table in tables)
        {
            var rows = table.CopyRows();
            if (rows[0].Length <= 9) { yield return table; continue; }
            var groups = Enumerable.Range(1, rows[0].Length - 1).Chunk(
                8).ToArray();
            foreach (var (columns, n) in groups.Select((g, i) => (g, i)))
            {
                var columnIndexes = new[] { 0 }.Concat(columns).ToArray();
                yield return new Pm601ReportTable(table.Name +
                    " — " + (n + 1) + "/" + groups.Length,
                    rows.Select(r => columnIndexes.Select(c => r[c]).ToArray()));
            }
        }
    }
    /// <summary>
    /// Unknown names sort last with 21. OrderBy is stable, so tables with equal ranks keep their
    /// input order.
    /// </summary>
    static int Order(string name) => name switch
    {
        "Portada y alcance" => 0, "Resumen documental" => 1, "Resumen obligaciones" => 2,
        "Ingresos" => 3, "Ingresos y ajustes" => 4,
        "Egresos recibidos" => 5, "Cruces pagos resumen" => 6,
        "Cruces IVA resumen" => 7, "Pagos FechaPago" => 8, "IVA precarga comparacion" => 9,
        "Determinación IVA" => 10, "IVA detalle" => 11,
        "Nómina emitida" => 12, "Retenciones y ajustes" => 13, "Pendientes" => 14,
        "Notas y relaciones" => 15, "Revisión fuentes" => 16, "Reglas y revisión" => 17,
        "Trazabilidad importes" => 18, "IVA precarga motivos" => 19, "Documentos" => 20,
        _ => 21
    };
    /// <summary>
    /// Returns the original column indexes in ascending order. It first drops headings containing
    /// identity or signature terms (case-insensitive) and the UUID and file columns, then applies
    /// each table's own exclusions by exact heading.
    /// </summary>
    static int[] Columns(string name, string[] headings)
    {
        IEnumerable<int> selected = Enumerable.Range(0, headings.Length).Where(i =>
            !new[] { "CURP", "NSS", "SHA", "Certificado", "Sello" }.Any(term => headings[i].Contains(term,
                StringComparison.OrdinalIgnoreCase)) && headings[i] is not
                ("UUIDs" or "UUID facturas" or "UUID complementos" or "Archivo"));
        if (name == "IVA detalle")
        {
            selected = selected.Where(i => headings[i] is not
                ("IdDocumento" or "Moneda original"));
        }
        if (name == "Resumen obligaciones")
            selected = selected.Where(i => headings[i] is not ("Fórmula" or
                "Pendientes / motivo"));
        if (name == "IVA precarga comparacion")
            selected = selected.Where(i => headings[i] is not ("Version" or "Fuente"));
        if (name is "Ingresos" or "Egresos recibidos" or "Documentos")
            selected = selected.Where(i => headings[i] is not ("TipoCambio XML" or
                "Sentido" or "Tipo") && !(name == "Ingresos" && headings[i] == "RFC emisor")
                && !(name == "Egresos recibidos" && headings[i] == "RFC receptor"));
        if (name == "Revisión fuentes")
            selected = selected.Where(i => headings[i] is not ("Emisión" or "Subtotal XML" or "Descuento XML" or
                "Moneda" or "Método pago" or "Forma pago" or "Uso CFDI"));
        return selected.ToArray();
    }
    /// <summary>
    /// The first matching rule wins, so order matters: "Pendientes / motivo" hits the 4.8 list
    /// before anything else, and a UUID heading only reaches 3.5 if none of those words appear. The
    /// Concepto, Nombre and Fecha tests are case-sensitive, and anything unmatched weighs 1.5.
    /// </summary>
    static double Weight(string heading)
    {
        if (heading is "Base MXN" or "Importe MXN") return 2.6;
        if (heading == "Revisión") return 3.5;
        if (heading == "Renglones XML") return 1.0;
        if (heading is "Tipo" or "Impuesto" or "Factor" or "Tasa") return 1.2;
        if (new[] { "Motivo", "Criterio", "Información", "Valor",
            "Pendientes", "Ruta", "revisión pendiente" }.Any(s => heading.Contains(s,
            StringComparison.OrdinalIgnoreCase))) return 4.8;
        if (heading.Contains("UUID", StringComparison.OrdinalIgnoreCase) || heading == "IdDocumento") return 3.5;
        if (heading.Contains("Concepto") || heading.Contains("Obligaci") || heading.Contains("Contraparte")) return 3.2;
        if (heading.Contains("Nombre") || heading.Contains("Trabajador") || heading.Contains("Fuente")) return 3;
        return heading.Contains("Fecha") || heading.Contains("Emisión") ? 2.0 : 1.5;
    }
    /// <summary>
    /// Decimals for rates, exchange rates, equivalences or "COEFFICIENT" rows print in invariant
    /// culture without grouping or trailing zeros. Other decimals use es-MX grouping with at least
    /// two decimals, plus "$" when the heading mentions MXN, so 1234.5 under "Importe MXN" becomes
    /// "$1,234.50". Null and empty text get distinct placeholders.
    /// </summary>
    public static string Format(object? value, string heading, object?[] row)
    {
        if (value is null) return "Pendiente / sin dato";
        if (value is DateTime date)
            return date.ToString("yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture);
        if (value is bool b) return b ? "Sí" : "No";
        if (value is decimal d)
        {
            if (heading.Contains("Tasa") || heading.Contains("TipoCambio")
                || heading.Contains("Tipo cambio") || heading.Contains("Equivalencia")
                || row.ElementAtOrDefault(0)?.ToString() == "COEFFICIENT")
                return d.ToString("0.############################",
                    System.Globalization.CultureInfo.InvariantCulture);
            var amount = d.ToString("#,##0.00##########################", Mx);
            return heading.Contains("MXN", StringComparison.OrdinalIgnoreCase)
                ? "$" + amount : amount;
        }
        return value.ToString() is { Length: > 0 } text ? text : "Sin captura";
    }
    /// <summary>
    /// Inserts a line break before any character that would make a run of non-whitespace longer
    /// than maximum. With maximum 16, a 36-character UUID breaks after characters 16 and 32.
    /// Whitespace resets the run, and the character after a break starts a new run at 1.
    /// </summary>
    static string BreakTokens(string value, int maximum)
    {
        var builder = new System.Text.StringBuilder();
        var count = 0;
        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character)) count = 0;
            else if (++count > maximum) { builder.Append('\n'); count = 1; }
            builder.Append(character);
        }
        return builder.ToString();
    }
    /// <summary>
    /// The es-MX culture is looked up once and shared by every Format call.
    /// </summary>
    static readonly System.Globalization.CultureInfo Mx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
}
