/*
 * Renders a report snapshot as an A4 landscape PDF with one section per table. Two tables are left
 * out and the rest follow a fixed ranking. For each table, PdfRows supplies the rows, grouping IVA
 * detail lines where they match. Columns then drops hidden headings, Weight shares 273 mm of width
 * among the kept columns, Format turns each value into text and BreakTokens wraps long unbroken
 * runs. The whole document is rendered once at the end, and it is saved to the stream only if it
 * stays within 350 pages.
 */
using System.Globalization; using MigraDocCore.DocumentObjectModel; using MigraDocCore.DocumentObjectModel.Tables; using MigraDocCore.Rendering; using Color=MigraDocCore.DocumentObjectModel.Color; using Colors=MigraDocCore.DocumentObjectModel.Colors; using Document=MigraDocCore.DocumentObjectModel.Document; using Orientation=MigraDocCore.DocumentObjectModel.Orientation; using ParagraphAlignment=MigraDocCore.DocumentObjectModel.ParagraphAlignment; using ControlCfdiFiscal.Core; using ControlCfdiFiscal.Core.PfGeneral;
namespace ControlCfdiFiscal.Services;
public static class Pf612PdfRenderer
{
    public const string TemplateVersion="PF612-REPORTE-PDF-1";
    /// <summary>
    /// es-MX is used only for grouping and decimals of non-rate decimals in Format.
    /// </summary>
    private static readonly CultureInfo Mx=CultureInfo.GetCultureInfo("es-MX");
    public static void Export(Stream destination,Pf612ReportSnapshot snapshot)
    {
        LicensingAccess.RequirePdfOrPrint();
        var document=new Document();document.Info.Title=$"{snapshot.ModuleLabel} | {snapshot.Rfc} | {snapshot.Period}";document.Info.Author="Control CFDI Integral";document.Info.Subject=$"{TemplateVersion} | {snapshot.State} | {snapshot.Rules}";
        var normal=document.Styles["Normal"];normal.Font.Name="Arial";normal.Font.Size=8.5;normal.ParagraphFormat.SpaceAfter=4;
        var heading=document.Styles["Heading1"];heading.Font.Size=15;heading.Font.Color=new Color(16,59,82);heading.ParagraphFormat.KeepWithNext=true;heading.ParagraphFormat.SpaceAfter=8;
        // Unknown table names rank 21, and because OrderBy is stable they keep their input order
        // after the known ones.
        var tables=snapshot.Tables.Where(t=>t.Name is not("Historial local" or "Importaciones")).OrderBy(t=>Order(t.Name)).ToArray();
        var brand=OfficeReportBrand.Current();
        foreach(var table in tables)
        {
            // Each table gets its own section, so it starts a new page with its own header and
            // footer.
            var section=document.AddSection();section.PageSetup.PageFormat=PageFormat.A4;section.PageSetup.Orientation=Orientation.Landscape;
            section.PageSetup.LeftMargin=Unit.FromMillimeter(12);section.PageSetup.RightMargin=Unit.FromMillimeter(12);section.PageSetup.TopMargin=Unit.FromMillimeter(15);section.PageSetup.BottomMargin=Unit.FromMillimeter(15);
            // 273 mm is the 297 mm A4 landscape width minus the two 12 mm side margins.
            OfficePdfLetterhead.Header(section,brand,$"{snapshot.Rfc}  |  {snapshot.Period}  |  {snapshot.ModuleLabel}  |  {snapshot.State}",273);
            var footer=section.Footers.Primary.AddParagraph($"Importador v14 · {TemplateVersion} · {snapshot.GeneratedUtc:yyyy-MM-dd HH:mm 'UTC'}  |  Página ");
            footer.AddPageField();footer.AddText(" de ");footer.AddNumPagesField();footer.Format.Font.Size=7;
            if(table.Name=="Portada y alcance")
            { section.AddParagraph("PAPEL DE TRABAJO FISCAL","Heading1");
              var title=section.AddParagraph(snapshot.Company);title.Format.Font.Size=18;title.Format.Font.Bold=true;
              section.AddParagraph($"RFC {snapshot.Rfc}  •  {snapshot.Period}  •  {snapshot.ModuleLabel} / régimen612");
              var state=section.AddParagraph(snapshot.State);state.Format.Font.Bold=true;state.Format.Font.Color=new Color(149,68,23);
            }else section.AddParagraph(table.Name,"Heading1");
            // Row 0 is the header row, and a null heading becomes an empty string.
            var rows=PdfRows(table);var heads=rows[0].Select(v=>v?.ToString()??"").ToArray();
            var columns=Columns(table.Name,heads);
            // This column is kept only when at least one data row has non-empty text in it.
            if(table.Name=="IVA detalle")columns=columns.Where(i=>heads[i]!="Periodo sin fecha exacta"||rows.Skip(1).Any(r=>r[i]?.ToString()is {Length:>0})).ToArray();
            // The four PUE columns survive only if some data row has a non-null value with
            // non-empty text.
            if(table.Name=="Revisión fuentes")columns=columns.Where(i=>!new[]{"Fecha cobro/pago PUE","Pago PUE completo","Tipo cambio pago PUE","Periodo cobro/pago PUE"}.Contains(heads[i])||rows.Skip(1).Any(r=>r[i]is not null&&r[i]!.ToString()!="")).ToArray();
            var extended=new List<string>();
            // A header-only table still gets its section, title and this message, but `continue`
            // skips the grid and every trailing note.
            if(rows.Length<=1){section.AddParagraph("Sin registros documentales seleccionados. Esto no equivale a un cero fiscal.");continue;}
            // More than eight visible columns drops the font from 8.2 to 7.5.
            var grid=section.AddTable();grid.Borders.Color=new Color(212,224,230);grid.Borders.Width=0.35;grid.Format.Font.Size=columns.Length>8?7.5:8.2;grid.Format.SpaceAfter=2;grid.Format.SpaceBefore=1;grid.Rows.LeftIndent=Unit.Zero;grid.TopPadding=Unit.FromMillimeter(1);grid.BottomPadding=Unit.FromMillimeter(1);
            // Widths are proportional to weights. For weights 2.6, 1.5 and 1.5 (sum 5.6), the
            // first column gets 273*2.6/5.6 ≈ 126.8 mm and the others ≈ 73.1 mm each.
            var weights=columns.Select(i=>Weight(heads[i])).ToArray();var widths=weights.Select(w=>273*w/weights.Sum()).ToArray();
            foreach(var width in widths)grid.AddColumn(Unit.FromMillimeter(width));
            var header=grid.AddRow();header.HeadingFormat=true;header.Shading.Color=new Color(16,59,82);header.Format.Font.Color=Colors.White;header.Format.Font.Bold=true;
            // The wrap length is about 0.7 characters per millimetre with a floor of 16. For
            // example, 73.1 mm gives 51.
            for(var i=0;i<columns.Length;i++)header.Cells[i].AddParagraph(BreakTokens(heads[columns[i]],Math.Max(16,(int)(widths[i]*.7))));
            foreach(var row in rows.Skip(1))
            {
                // Rows.Count already includes the header and the new row, so the first, third and
                // later odd data rows are shaded.
                var tableRow=grid.AddRow();tableRow.VerticalAlignment=VerticalAlignment.Top;if(grid.Rows.Count%2==0)tableRow.Shading.Color=new Color(243,247,249);
                for(var i=0;i<columns.Length;i++)
                {
                    // A row shorter than the heading list yields null, which is shown as a missing
                    // value.
                    var source=columns[i];var value=row.ElementAtOrDefault(source);var text=Format(value,heads[source],row);
                    // Texts over 450 characters move to a note labelled with the heading and the
                    // row's first cell. The list is recreated per table, so numbering restarts in
                    // each section.
                    if(text.Length>450){extended.Add($"{heads[source]} / {row.ElementAtOrDefault(0)}: {text}");text="Nota "+extended.Count+"; texto íntegro al final de esta sección.";}
                    // Right alignment depends on the runtime numeric type, not on the heading.
                    var cell=tableRow.Cells[i].AddParagraph(BreakTokens(text,Math.Max(16,(int)(widths[i]*.72))));if(value is decimal or int or long)cell.Format.Alignment=ParagraphAlignment.Right;
                    if(value is null){cell.Format.Font.Color=Colors.Gray;cell.Format.Font.Italic=true;}
                }
            }
            // Columns always hides these UUID headings, so this pointer appears whenever the table
            // had one of them.
            if(heads.Any(h=>h is "UUIDs" or "UUID facturas" or "UUID complementos"))section.AddParagraph("Detalle de UUID en Trazabilidad importes, Documentos, Pagos FechaPago y Excel; los totales no sustituyen los originales.");
            if(table.Name=="Resumen obligaciones")
            { section.AddParagraph("Datos/revisiones faltantes: ver Pendientes y Revisión fuentes. Propuesta previa no aprobada permanece separada del pago revisable y del total.");
              // Only rows whose eighth cell is a string are listed, as first cell plus that text.
              foreach(var blocked in rows.Skip(1).Where(r=>r.ElementAtOrDefault(7)is string))section.AddParagraph(BreakTokens(blocked[0]+": "+blocked[7],85));
            }
            if(table.Name=="IVA precarga comparacion")
                foreach(var required in new[]{"Version","Fuente"})
                {
                    // Version and Fuente are hidden from the grid and printed once from the first
                    // data row instead, which exists because of the earlier length check.
                    var column=Array.IndexOf(heads,required);if(column>=0)section.AddParagraph(BreakTokens(required+": "+rows[1][column],85));
                }
            // Numbers are 1-based to match the "Nota n" placeholders, which took extended.Count
            // after each Add.
            foreach(var(note,index)in extended.Select((n,i)=>(n,i)))section.AddParagraph($"Nota {index+1}. {BreakTokens(note,85)}");
            if(table.Name=="Portada y alcance")section.AddParagraph("Organización: ingresos y egresos separados; impuestos y pagos por sus UUID; nómina separada del ISR propio. El Excel conserva bitácora completa y huellas. Este PDF omite la bitácora técnica duplicada, CURP, NSS y sellos/certificados; incluye cifras, capturas, ajustes, motivos y trazas vigentes. Los impuestos por concepto equivalentes se agrupan por UUID, fuente, tipo, tasa y fecha, con cantidad de renglones. El detalle completo y auditoría de importaciones se conservan en Excel.");
        }
        var renderer=new PdfDocumentRenderer(true){Document=document};renderer.RenderDocument();
        // The page limit is checked after rendering but before Save, so the destination receives
        // nothing when the report is too long.
        if(renderer.PdfDocument.PageCount>350)throw new InvalidOperationException("Reporte supera350páginas; reduzca fuentes o exporte Excel. No se publica un PDF recortado.");
        renderer.PdfDocument.Save(destination,false);
    }
    /// <summary>Agrupa los renglones de IVA detalle que solo difieren en base e importe, sumando ambos y contando los renglones XML.</summary>
    private static object[][] PdfRows(Pm601ReportTable table)
    {
        // Other tables, header-only tables and tables lacking either money column come back
        // exactly as CopyRows returned them.
        var rows=table.CopyRows();if(table.Name!="IVA detalle"||rows.Length<2)return rows;
        var heads=rows[0].Select(v=>v?.ToString()??"").ToArray();var basis=Array.IndexOf(heads,"Base MXN");var amount=Array.IndexOf(heads,"Importe MXN");if(basis<0||amount<0)return rows;
        var key=Enumerable.Range(0,heads.Length).Where(i=>i!=basis&&i!=amount).ToArray();
        // The group key is the JSON of every column except Base MXN and Importe MXN, so rows group
        // only when all other cells serialize identically. Groups keep first-seen order.
        var grouped=rows.Skip(1).GroupBy(r=>System.Text.Json.JsonSerializer.Serialize(key.Select(i=>r[i]).ToArray()));
        // The added "Renglones XML" column holds the row count per group.
        var output=new List<object[]>{rows[0].Concat(["Renglones XML"]).ToArray()};
        foreach(var group in grouped)
        {
            // The first row is copied before the sums overwrite it. A single null in a group makes
            // that sum null. For example, bases 100 and 50 become 150 with count 2.
            var first=group.First().ToArray();foreach(var i in new[]{basis,amount})first[i]=group.Any(r=>r[i]==null)?null:group.Sum(r=>Convert.ToDecimal(r[i],CultureInfo.InvariantCulture));output.Add(first.Concat([group.Count()]).ToArray());
        }
        return output.ToArray();
    }
    /// <summary>
    /// Lower numbers print first.
    /// </summary>
    private static int Order(string name)=>name switch{"Portada y alcance"=>0,"Resumen documental"=>1,"Resumen obligaciones"=>2,"Ingresos"=>3,"Ingresos y ajustes"=>4,"Egresos recibidos"=>5,"Cruces pagos resumen"=>6,"Cruces IVA resumen"=>7,"Pagos FechaPago"=>8,"IVA precarga comparacion"=>9,"Determinación IVA"=>10,"IVA detalle"=>11,"Nómina emitida"=>12,"Retenciones y ajustes"=>13,"Pendientes"=>14,"Notas y relaciones"=>15,"Revisión fuentes"=>16,"Reglas y revisión"=>17,"Trazabilidad importes"=>18,"IVA precarga motivos"=>19,"Documentos"=>20,_=>21};
    private static int[] Columns(string name,string[] headings)
    {
        // Headings containing any sensitive term (case-insensitive) or exactly matching a UUID or
        // file heading are hidden for every table. The returned values are indices into the
        // original headings.
        var e=Enumerable.Range(0,headings.Length).Where(i=>!new[]{"CURP","NSS","SHA","Certificado","Sello"}.Any(term=>headings[i].Contains(term,StringComparison.OrdinalIgnoreCase))&&headings[i]is not("UUIDs" or "UUID facturas" or "UUID complementos" or "Archivo"));
        if(name=="IVA detalle")e=e.Where(i=>headings[i]is not("IdDocumento" or "Moneda original"));
        if(name=="Resumen obligaciones")e=e.Where(i=>headings[i]is not("Fórmula" or "Pendientes / motivo"));
        if(name=="IVA precarga comparacion")e=e.Where(i=>headings[i]is not("Version" or "Fuente"));
        // Ingresos also hides RFC emisor, and Egresos recibidos hides RFC receptor.
        if(name is "Ingresos" or "Egresos recibidos" or "Documentos")e=e.Where(i=>headings[i]is not("TipoCambio XML" or "Sentido" or "Tipo")&&!(name=="Ingresos"&&headings[i]=="RFC emisor")&&!(name=="Egresos recibidos"&&headings[i]=="RFC receptor"));
        if(name=="Revisión fuentes")e=e.Where(i=>headings[i]is not("Emisión" or "Subtotal XML" or "Descuento XML" or "Moneda" or "Método pago" or "Forma pago" or "Uso CFDI"));
        return e.ToArray();
    }
    /// <summary>
    /// Checks run in order and the first match wins. For example, "Fecha revisión pendiente" gets
    /// 4.8 rather than 2. The Contains calls without a comparison argument are case-sensitive.
    /// </summary>
    private static double Weight(string heading)
    {
        if(heading is "Base MXN" or "Importe MXN")return 2.6;
        if(heading=="Revisión")return 3.5;if(heading=="Renglones XML")return 1;
        if(heading is "Tipo" or "Impuesto" or "Factor" or "Tasa")return 1.2;
        if(new[]{"Motivo","Criterio","Información","Valor","revisión pendiente"}.Any(s=>heading.Contains(s,StringComparison.OrdinalIgnoreCase)))return 4.8;
        if(heading.Contains("UUID",StringComparison.OrdinalIgnoreCase)||heading=="IdDocumento")return 3.5;
        if(heading.Contains("Concepto")||heading.Contains("Obligaci")||heading.Contains("Contraparte"))return 3.2;
        if(heading.Contains("Nombre")||heading.Contains("Trabajador")||heading.Contains("Fuente"))return 3;
        if(heading.Contains("Fecha")||heading.Contains("Emisión"))return 2;return 1.5;
    }
    /// <summary>
    /// Rate-like headings, and any decimal in a row whose first cell is COEFFICIENT, print
    /// invariant with no grouping and no trailing zeros. Other decimals get es-MX grouping and at
    /// least two decimals, so 1234.5 becomes "1,234.50", or "$1,234.50" under an MXN heading. Empty
    /// text becomes "Sin captura".
    /// </summary>
    public static string Format(object? value,string heading,object[] row)
    {
        if(value is null)return "Pendiente / sin dato";if(value is DateTime date)return date.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);if(value is bool b)return b?"Sí":"No";
        if(value is decimal number)
        {
            if(heading.Contains("Tasa")||heading.Contains("TipoCambio")||heading.Contains("Tipo cambio")||heading.Contains("Equivalencia")||row.ElementAtOrDefault(0)?.ToString()=="COEFFICIENT")return number.ToString("0.############################",CultureInfo.InvariantCulture);
            var text=number.ToString("#,##0.00##########################",Mx);if(!heading.Contains("MXN",StringComparison.OrdinalIgnoreCase))return text;return"$"+text;
        }
        var text2=value.ToString();return text2 is {Length:>0}?text2:"Sin captura";
    }
    /// <summary>
    /// Only runs of non-whitespace are counted. When a run passes the maximum, a newline goes
    /// before the next character and the count restarts at 1. With a maximum of 16, a 20-character
    /// token splits after 16 characters.
    /// </summary>
    private static string BreakTokens(string value,int maximum)
    {
        var output=new System.Text.StringBuilder();var count=0;
        foreach(var character in value)
        {
            if(char.IsWhiteSpace(character))count=0;else if(++count>maximum){output.Append('\n');count=1;}
            output.Append(character);
        }
        return output.ToString();
    }
}
