/*
 * Turns a PM601 report snapshot into a landscape A4 PDF with MigraDoc and writes it to a stream.
 * Export sorts the snapshot's tables and leaves out two of them by name. Each remaining table gets
 * its own section with a letterhead header, a page-numbered footer, a title and a table. Columns
 * chooses that table's columns, Weight sizes them, and Format and BreakTokens produce each cell's
 * text. PdfRows merges "IVA detalle" rows that differ only in their amounts, and the whole render
 * is rejected if it exceeds 350 pages.
 */
using System.Linq;

using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ControlCfdiFiscal.Core;
using MigraDocCore.DocumentObjectModel;
using DocumentFormat = MigraDocCore.DocumentObjectModel.PageFormat;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
namespace ControlCfdiFiscal.Services;

public static class Pm601PdfRenderer
{
    public const string TemplateVersion="PM601-REPORTE-PDF-1";
    public static void Export(Stream destination,Pm601ReportSnapshot snapshot)
    {
        // The licensing check runs before any document is built, so a refused caller gets nothing
        // written to the stream.
        LicensingAccess.RequirePdfOrPrint();
        var document=new Document();
        document.Info.Title="PM601 | "+snapshot.Rfc+" | "+snapshot.Period;
        document.Info.Author="Control CFDI Integral";
        document.Info.Subject=TemplateVersion+" | "+snapshot.State+" | "+snapshot.Rules;
        var normal=document.Styles["Normal"];normal.Font.Name="Arial";normal.Font.Size=Unit.FromPoint(8.5);normal.ParagraphFormat.SpaceAfter=Unit.FromPoint(4);
        var heading=document.Styles["Heading1"];heading.Font.Size=15;heading.Font.Color=new Color(16,59,82);heading.ParagraphFormat.KeepWithNext=true;heading.ParagraphFormat.SpaceAfter=8;
        // Order sends unknown sheet names to 21, after every known one. OrderBy is stable, so
        // unknown sheets keep their snapshot order among themselves.
        var sheets=snapshot.Tables.Where(t=>t.Name is not ("Historial local" or "Importaciones")).OrderBy(t=>Order(t.Name)).ToArray();
        var brand=OfficeReportBrand.Current();
        foreach(var sheet in sheets)
        {
            var section=document.AddSection();
            section.PageSetup.PageFormat=DocumentFormat.A4;
            section.PageSetup.Orientation=Orientation.Landscape;
            section.PageSetup.LeftMargin=Unit.FromMillimeter(12);
            section.PageSetup.RightMargin=Unit.FromMillimeter(12);
            section.PageSetup.TopMargin=Unit.FromMillimeter(15);
            section.PageSetup.BottomMargin=Unit.FromMillimeter(15);
            // 273 is the usable width in millimetres: 297 mm of landscape A4 minus the two 12 mm
            // margins. The same figure is split among the table columns below.
            OfficePdfLetterhead.Header(section,brand,snapshot.Rfc+"  |  "+snapshot.Period+"  |  PM601  |  "+snapshot.State,273);
            // GeneratedUtc is printed with a literal "UTC" suffix and is not converted here.
            var footer=section.Footers.Primary.AddParagraph("Importador v14 · "+TemplateVersion+" · "+snapshot.GeneratedUtc.ToString("yyyy-MM-dd HH:mm 'UTC'")+"  |  Página ");
            footer.AddPageField();footer.AddText(" de ");footer.AddNumPagesField();footer.Format.Font.Size=7;
            if(sheet.Name=="Portada y alcance")
            {
                section.AddParagraph("PAPEL DE TRABAJO FISCAL","Heading1");
                var title=section.AddParagraph(snapshot.Company);title.Format.Font.Size=18;title.Format.Font.Bold=true;
                section.AddParagraph("RFC "+snapshot.Rfc+"  •  "+snapshot.Period+"  •  Persona moral, régimen general 601");
                var stateParagraph=section.AddParagraph(snapshot.State);stateParagraph.Format.Font.Bold=true;stateParagraph.Format.Font.Color=new Color(149,68,23);
            }
            else section.AddParagraph(sheet.Name,"Heading1");
            var rows=PdfRows(sheet);
            // rows[0] is the heading row, so an empty row array throws here. Column selection and
            // formatting look headings up by their original index.
            var headings=rows[0].Select(v=>v?.ToString()??"").ToArray();
            var selected=Columns(sheet.Name,headings);
            // Evitar columnas sin datos en el PDF. El Excel conserva la hoja completa.
            if(sheet.Name=="IVA detalle")
                selected=selected.Where(i=>headings[i] is not "Periodo sin fecha exacta"||rows.Skip(1).Any(r=>r[i]?.ToString()is {Length:>0})).ToArray();
            // The four PUE payment columns stay only if at least one data row has a non-null,
            // non-empty value in them.
            if(sheet.Name=="Revisión fuentes")
                selected=selected.Where(i=>!new[]{"Fecha cobro/pago PUE","Pago PUE completo","Tipo cambio pago PUE","Periodo cobro/pago PUE"}.Contains(headings[i])||rows.Skip(1).Any(r=>r[i]!=null&&r[i]?.ToString()!="")).ToArray();
            var notes=new List<string>();
            // A single row means headings only. A note is printed instead of a table, and no empty
            // table is rendered.
            if(rows.Length==1)section.AddParagraph("Sin registros documentales seleccionados. Esto no equivale a un cero fiscal.");
            else
            {
                // When there are more than 8 columns, the font shrinks to 7.5 pt so more text fits
                // across 273 mm.
                var table=section.AddTable();table.Borders.Color=new Color(212,224,230);table.Borders.Width=0.35;table.Format.Font.Size=Unit.FromPoint(selected.Length>8?7.5:8.2);table.Format.SpaceAfter=Unit.FromPoint(2);table.Format.SpaceBefore=Unit.FromPoint(1);table.Rows.LeftIndent=Unit.Zero;table.TopPadding=Unit.FromMillimeter(1);table.BottomPadding=Unit.FromMillimeter(1);
                // Peso por tipo: los importes y la revisión necesitan espacio legible.
                var weights=selected.Select(i=>Weight(headings[i])).ToArray();var widths=weights.Select(w=>273.0*w/weights.Sum()).ToArray();foreach(var width in widths)table.AddColumn(Unit.FromMillimeter(width));
                // HeadingFormat makes MigraDoc repeat this row at the top of every page the table
                // spans.
                var heads=table.AddRow();heads.HeadingFormat=true;heads.Shading.Color=new Color(16,59,82);heads.Format.Font.Color=Colors.White;heads.Format.Font.Bold=true;
                // The break limit is about 0.7 characters per millimetre, with a floor of 16. For
                // example, a 20 mm column gives 14, which is raised to 16.
                for(int i=0;i<selected.Length;i++)heads[i].AddParagraph(BreakTokens(headings[selected[i]],Math.Max(16,(int)(widths[i]*.7))));
                foreach(var source in rows.Skip(1))
                {
                    // Rows.Count already includes the heading row. The first data row makes the
                    // count 2 and is shaded, and shading then alternates.
                    var row=table.AddRow();row.VerticalAlignment=VerticalAlignment.Top;if(table.Rows.Count%2==0)row.Shading.Color=new Color(243,247,249);
                    for(int i=0;i<selected.Length;i++)
                    {
                        // Text over 450 characters moves to the notes list, keyed by heading and
                        // the row's first cell. The placeholder uses notes.Count after the Add, so
                        // it matches the "Nota n." numbering (i+1) printed at the end of the
                        // section.
                        int original=selected[i];var value=source.ElementAtOrDefault(original);var text=Format(value,headings[original],source);if(text.Length>450){notes.Add(headings[original]+" / "+source.ElementAtOrDefault(0)+": "+text);text="Nota "+(notes.Count)+"; texto íntegro al final de esta sección.";}
                        // Numbers are right-aligned. A null value shows Format's placeholder in
                        // grey italics so it stands apart from real data.
                        var paragraph=row[i].AddParagraph(BreakTokens(text,Math.Max(16,(int)(widths[i]*.72))));if(value is decimal or int or long)paragraph.Format.Alignment=ParagraphAlignment.Right;if(value==null){paragraph.Format.Font.Color=Colors.Gray;paragraph.Format.Font.Italic=true;}
                    }
                }
                if(headings.Any(h=>h is "UUIDs"or "UUID facturas"or "UUID complementos"))section.AddParagraph("Detalle de UUID en Trazabilidad importes, Documentos, Pagos FechaPago y Excel; los totales no sustituyen los originales.");
                if(sheet.Name=="Resumen obligaciones")
                {
                    section.AddParagraph("Datos/revisiones faltantes: ver Pendientes y Revisión fuentes. Propuesta previa no aprobada permanece separada del pago revisable y del total.");
                    // Index 7 is read from the full source row, not from the selected columns.
                    // Only rows whose eighth cell holds a string produce a paragraph.
                    foreach(var obligation in rows.Skip(1).Where(r=>r.ElementAtOrDefault(7) is string))section.AddParagraph(BreakTokens(obligation[0]+": "+obligation[7],85));
                }
                if(sheet.Name=="IVA precarga comparacion")
                    foreach(var metadata in new[]{"Version","Fuente" })
                    {
                        var metadataIndex=Array.IndexOf(headings,metadata);
                        // Only the first data row supplies the Version and Fuente values shown
                        // under the table.
                        if(metadataIndex>=0)section.AddParagraph(BreakTokens(metadata+": "+rows[1][metadataIndex],85));
                    }
                foreach(var note in notes.Select((n,i)=>(n,i)))section.AddParagraph("Nota "+(note.i+1)+". "+BreakTokens(note.n,85));
                if(sheet.Name=="Portada y alcance")section.AddParagraph("Organización: ingresos y egresos separados; impuestos y pagos por sus UUID; nómina separada del ISR propio. El Excel conserva bitácora completa y huellas. Este PDF omite la bitácora técnica duplicada, CURP, NSS y sellos/certificados; incluye cifras, capturas, ajustes, motivos y trazas vigentes. Los impuestos por concepto equivalentes se agrupan por UUID, fuente, tipo, tasa y fecha, con cantidad de renglones. El detalle completo y auditoría de importaciones se conservan en Excel.");
            }
        }
        var renderer=new PdfDocumentRenderer(true){Document=document};renderer.RenderDocument();
        // The page count is known only after rendering. An oversized report throws before Save, so
        // no partial PDF reaches the destination.
        if(renderer.PdfDocument.PageCount>350)throw new InvalidOperationException("Reporte supera350páginas; reduzca fuentes o exporte Excel. No se publica un PDF recortado.");
        // The false argument leaves the destination stream open for the caller.
        renderer.PdfDocument.Save(destination,false);
    }
    /// <summary>
    /// Other tables, and "IVA detalle" tables without data rows or without both amount columns,
    /// come back as CopyRows returned them. Otherwise rows are grouped on every column except "Base
    /// MXN" and "Importe MXN", those two are summed, and a "Renglones XML" count column is
    /// appended. For example, three rows with the same key and Importe values 10, 5 and 2.5 become
    /// one row with 17.5 and a count of 3.
    /// </summary>
    private static object[][] PdfRows(Pm601ReportTable table)
    {
        var rows=table.CopyRows();
        if(table.Name!="IVA detalle"||rows.Length<2)return rows;
        var headings=rows[0].Select(v=>v?.ToString()??"").ToArray();
        int basis=Array.IndexOf(headings,"Base MXN"),amount=Array.IndexOf(headings,"Importe MXN");
        if(basis<0||amount<0)return rows;
        var key=Enumerable.Range(0,headings.Length).Where(i=>i!=basis&&i!=amount).ToArray();
        // Serialising the key cells to JSON gives a string that groups arrays by their values
        // rather than by reference.
        var groups=rows.Skip(1).GroupBy(r=>JsonSerializer.Serialize(key.Select(i=>r[i]).ToArray()));
        var grouped=new List<object[]>{rows[0].Concat(["Renglones XML"]).ToArray()};
        foreach(var group in groups)
        {
            // ToArray makes a new array, so writing the sums does not change the first source row.
            var first=group.First().ToArray();
            // If any row in a group has a null amount, the merged amount stays null, which Format
            // renders as missing instead of as a partial total.
            foreach(int i in new[] {basis,amount})first[i]=group.Any(r=>r[i]==null)?null:group.Sum(r=>Convert.ToDecimal(r[i],CultureInfo.InvariantCulture));
            grouped.Add(first.Concat([group.Count()]).ToArray());
        }
        return [.. grouped];
    }
    private static int Order(string name)=>name switch{"Portada y alcance"=>0,"Resumen documental"=>1,"Resumen obligaciones"=>2,"Ingresos"=>3,"Ingresos y ajustes"=>4,"Egresos recibidos"=>5,"Cruces pagos resumen"=>6,"Cruces IVA resumen"=>7,"Pagos FechaPago"=>8,"IVA precarga comparacion"=>9,"Determinación IVA"=>10,"IVA detalle"=>11,"Nómina emitida"=>12,"Retenciones y ajustes"=>13,"Pendientes"=>14,"Notas y relaciones"=>15,"Revisión fuentes"=>16,"Reglas y revisión"=>17,"Trazabilidad importes"=>18,"IVA precarga motivos"=>19,"Documentos"=>20,_=>21};
    /// <summary>
    /// Any heading that contains CURP, NSS, SHA, Certificado or Sello anywhere, in any letter case,
    /// is dropped on every sheet. The UUID list and Archivo columns are dropped too, and then
    /// per-sheet exclusions apply. The result holds indexes into the original headings.
    /// </summary>
    private static int[] Columns(string name,string[] headings)
    {
        var columns=Enumerable.Range(0,headings.Length).Where(i=>!new[]{"CURP","NSS","SHA","Certificado","Sello"}.Any(term=>headings[i].Contains(term,StringComparison.OrdinalIgnoreCase))&&headings[i] is not ("UUIDs"or "UUID facturas"or "UUID complementos"or "Archivo"));
        if(name=="IVA detalle")columns=columns.Where(i=>headings[i] is not("IdDocumento"or "Moneda original"));
        if(name=="Resumen obligaciones")columns=columns.Where(i=>headings[i] is not("Fórmula"or "Pendientes / motivo"));
        if(name=="IVA precarga comparacion")columns=columns.Where(i=>headings[i] is not("Version"or "Fuente"));
        if(name is "Ingresos"or "Egresos recibidos"or "Documentos")columns=columns.Where(i=>headings[i] is not("TipoCambio XML"or "Sentido"or "Tipo")&&!(name=="Ingresos"&&headings[i]=="RFC emisor")&&!(name=="Egresos recibidos"&&headings[i]=="RFC receptor"));
        if(name=="Revisión fuentes")columns=columns.Where(i=>headings[i] is not("Emisión"or "Subtotal XML"or "Descuento XML"or "Moneda"or "Método pago"or "Forma pago"or "Uso CFDI"));
        return columns.ToArray();
    }
    /// <summary>
    /// Weights are relative. Each column gets 273 × weight ÷ the sum of the weights. For example,
    /// Fecha (2.0), Concepto (3.2) and Importe MXN (2.6) sum to 7.8, so Importe gets 91 mm. The
    /// cases are checked in order, so a heading matching "Motivo" gets 4.8 even if it also contains
    /// "Fecha".
    /// </summary>
    private static double Weight(string heading)=>heading switch
    {
        "Base MXN" or "Importe MXN" => 2.6,
        "Revisión" => 3.5,
        "Renglones XML" => 1.0,
        "Tipo" or "Impuesto" or "Factor" or "Tasa" => 1.2,
        _ when new[]{"Motivo","Criterio","Información","Valor","revisión pendiente"}.Any(s=>heading.Contains(s,StringComparison.OrdinalIgnoreCase)) => 4.8,
        _ when heading.Contains("UUID",StringComparison.OrdinalIgnoreCase)||heading=="IdDocumento" => 3.5,
        _ when heading.Contains("Concepto")||heading.Contains("Obligaci")||heading.Contains("Contraparte") => 3.2,
        _ when heading.Contains("Nombre")||heading.Contains("Trabajador")||heading.Contains("Fuente") => 3.0,
        _ when heading.Contains("Fecha") || heading.Contains("Emisión") => 2.0,
        _ => 1.5
    };
    /// <summary>
    /// es-MX uses a comma for thousands and a period for decimals.
    /// </summary>
    private static readonly CultureInfo Mx=CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// For example, a decimal 1234.5 under "Importe MXN" becomes "$1,234.50". Rates, exchange
    /// rates, equivalences and any value in a row whose first cell is "COEFFICIENT" drop trailing
    /// zeros instead, so 0.160000 prints as "0.16". Empty strings become "Sin captura".
    /// </summary>
    public static string Format(object? value,string heading,object?[] row)=>value switch{
        null=>"Pendiente / sin dato",
        DateTime d=>d.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture),
        bool b=>b?"Sí":"No",
        decimal n when heading.Contains("Tasa")||heading.Contains("TipoCambio")||heading.Contains("Tipo cambio")||heading.Contains("Equivalencia")||row.ElementAtOrDefault(0)?.ToString()=="COEFFICIENT"=>n.ToString("0.############################",CultureInfo.InvariantCulture),
        decimal n=>(heading.Contains("MXN",StringComparison.OrdinalIgnoreCase)?"$":"")+n.ToString("#,##0.00##########################",Mx),
        _=>value.ToString() is {Length:>0}s?s:"Sin captura"
    };
    /// <summary>
    /// A newline is inserted before any character that would make a run of non-whitespace longer
    /// than maximum. The run counter restarts at 1 because that character begins the new line. With
    /// a maximum of 16, a 40-character token is split after characters 16 and 32. Existing spaces
    /// and newlines reset the count.
    /// </summary>
    private static string BreakTokens(string value,int maximum)
    {
        // MigraDoc no parte cadenas muy largas sin espacios.
        var result=new StringBuilder();
        int run=0;
        foreach(char c in value)
        {
            if(char.IsWhiteSpace(c))run=0;
            else if(++run>maximum){result.Append('\n');run=1;}
            result.Append(c);
        }
        return result.ToString();
    }
}
