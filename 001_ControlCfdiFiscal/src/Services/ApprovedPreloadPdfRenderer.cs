/*
 * Renders an approved preload report as a letter-size PDF: a cover page with the identity block,
 * three tax amounts and a total, then detail pages of sections with wrapped label and value rows
 * and notes, and at the end a footer and an optional letterhead stamped on every page. Canvas
 * holds the one open XGraphics and a vertical cursor y that every drawing step reads and advances.
 * Page disposes the previous graphics before adding the next page. Export disposes the canvas
 * before the footer pass reopens each page. Text uses the Carlito family, which
 * CarlitoPdfFontResolver loads from a Fonts folder beside the application.
 */
using System.IO;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ControlCfdiFiscal.Services;

public static class ApprovedPreloadPdfRenderer
{
    /// <summary>
    /// Written into the document's Subject metadata.
    /// </summary>
    public const string Version = "PRECARGA-PDF-V8-20261015";
    private static readonly XColor Green=XColor.FromArgb(15,107,92);
    private static readonly XColor DarkGreen=XColor.FromArgb(10,79,68);
    private static readonly XColor Text=XColor.FromArgb(23,48,43);
    private static readonly XColor Line=XColor.FromArgb(214,225,220);
    private static readonly XColor Pale=XColor.FromArgb(225,240,236);
    private static readonly XColor Identity=XColor.FromArgb(224,239,234);
    private static readonly XColor Muted=XColor.FromArgb(93,113,105);
    /// <summary>
    /// Points on a 612-wide page: Width equals Right minus Left (572 - 40 = 532). Bottom is the
    /// lowest baseline the detail flow allows before NextIfNeeded starts a new page.
    /// </summary>
    private const double Left=40,Right=572,Width=532,Bottom=723;

    public static void Export(Stream destination,ApprovedPreloadPdf report)
    {
        if(destination==null||!destination.CanWrite)throw new ArgumentException("Destino PDF no escribible.");
        // The fallback resolver has to be registered before the first XFont is created, or Carlito
        // cannot be found.
        CarlitoPdfFontResolver.Ensure();
        using var pdf=new PdfDocument();
        pdf.Info.Title="Precarga fiscal · "+report.Regime+" · "+report.Period;
        pdf.Info.Author="Importador CFDI";pdf.Info.Subject=Version;
        var canvas=new Canvas(pdf,report);
        // Cover runs first so that it becomes page 1.
        canvas.Cover();canvas.Detail();
        // Releases the last page's graphics so the footer loop can open that page again.
        canvas.Dispose();
        // The logo stream and image are using declarations, so they stay alive until the method
        // ends, which is after Save.
        var brand=OfficeReportBrand.Current();
        using MemoryStream? logoStream=brand is not null&&brand.HasLogo?new MemoryStream(brand.LogoPng,false):null;
        using XImage? logo=logoStream is null?null:XImage.FromStream(logoStream);
        // The footer runs only after all pages exist, so PageCount gives the true total for
        // "Página i de N".
        for(int i=0;i<pdf.PageCount;i++)
        {
            using var g=XGraphics.FromPdfPage(pdf.Pages[i]);
            g.DrawString("Reporte fiscal · "+report.Period,new XFont("Carlito",7.2),new XSolidBrush(Muted),new XPoint(Left,754.5));
            g.DrawString($"Página {i+1} de {pdf.PageCount}",new XFont("Carlito",7.2),new XSolidBrush(Muted),new XRect(220,744,173.6,16),XStringFormats.Center);
            // Runs whenever a brand exists, with a null logo when the brand has none. It also
            // covers the cover page.
            if(brand!=null)OfficePdfLetterhead.Draw(g,brand,logo,Left,8,30,Width,DarkGreen,Muted,"Carlito");
        }
        pdf.Save(destination,false);
    }

    private sealed class Canvas:IDisposable
    {
        /// <summary>
        /// y is the baseline for the next item in the flow layout. Header resets it, and Section
        /// and Note advance it.
        /// </summary>
        private readonly PdfDocument doc;private readonly ApprovedPreloadPdf r;private XGraphics g=null!;private double y;
        public Canvas(PdfDocument pdf,ApprovedPreloadPdf report){doc=pdf;r=report;}
        public void Dispose(){g?.Dispose();g=null!;}
        private XFont Font(double size,bool bold=false,bool italic=false)
            => new("Carlito",size,bold&&italic?XFontStyleEx.BoldItalic:bold?XFontStyleEx.Bold:italic?XFontStyleEx.Italic:XFontStyleEx.Regular);
        private void Page(bool cover=false)
        {
            // 612 x 792 points is US letter.
            g?.Dispose();var p=doc.AddPage();p.Width=XUnit.FromPoint(612);p.Height=XUnit.FromPoint(792);
            g=XGraphics.FromPdfPage(p);if(!cover)Header();
        }
        private void String(string value,double x,double baseline,double size=11,bool bold=false,XColor? color=null)
            => g.DrawString(value,Font(size,bold),new XSolidBrush(color??Text),new XPoint(x,baseline));
        /// <summary>
        /// Greedy word wrap on spaces only. A word wider than the width is split character by
        /// character. Example: if "abc" fits but "abcd" does not, "abcdef" becomes "abc" and "def",
        /// and the next word may join "def". Empty or blank input returns one empty line, so
        /// callers always get at least one line.
        /// </summary>
        private List<string> Lines(string value,XFont font,double width)
        {
            var result=new List<string>();var current="";
            foreach(var item in value.Split(' ',StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate=current.Length==0?item:current+" "+item;
                if(g.MeasureString(candidate,font).Width<=width){current=candidate;continue;}
                if(current.Length>0){result.Add(current);current="";}
                foreach(char c in item)
                {
                    string test=current+c;
                    if(current.Length>0&&g.MeasureString(test,font).Width>width)
                    {result.Add(current);current="";}
                    current+=c;
                }
            }
            if(current.Length>0)result.Add(current);
            return result.Count==0?new() {""}:result;
        }
        /// <summary>
        /// Each line moves the caller's baseline down by leading, so the caller continues below the
        /// text.
        /// </summary>
        private void LineText(string value,double x,ref double baseline,double width,double size=10.5,bool bold=false,XColor? color=null,double leading=13)
        {
            foreach(string l in Lines(value,Font(size,bold),width)){String(l,x,baseline,size,bold,color);baseline+=leading;}
        }
        private void Header()
        {
            g.DrawRectangle(new XSolidBrush(Green),Left,42.75,Width,28.5);
            String(r.Regime,52,61.5,14.385,true,XColors.White);
            // The name wraps at 310 pt, and each extra line adds 11 pt. With three lines, extra is
            // 22: the band is 61.5 tall, RFC sits at 128 and y starts at 154.
            var nameLines=Lines("Nombre: "+r.Name,Font(9.5),310);
            var extra=Math.Max(0,nameLines.Count-1)*11;
            g.DrawRectangle(new XSolidBrush(Identity),Left,71.25,Width,39.5+extra);
            double identityY=84.5;
            foreach(string line in nameLines)
            {String(line,41,identityY,9.5,color:DarkGreen);identityY+=11;}
            String("RFC: "+r.Rfc,41,106+extra,9.5,color:DarkGreen);
            String("Periodo: "+r.Period,400,84.5,9.5,color:DarkGreen);
            y=132+extra;
        }
        public void Cover()
        {
            Page(true);
            // The cover name wraps at 449 pt after the label, and each extra line shifts
            // everything below it down by 16 pt.
            var nameLines=Lines(r.Name,Font(14),449);
            var extra=Math.Max(0,nameLines.Count-1)*16;
            g.DrawRectangle(new XSolidBrush(Green),Left,42.75,Width,28.5);
            String(r.Regime,52,61.5,14.385,true,XColors.White);
            g.DrawRectangle(new XSolidBrush(Identity),Left,71.25,Width,75+extra);
            String("Nombre:",52,94,14,true,DarkGreen);
            double cy=94;
            foreach(string l in nameLines){String(l,111,cy,14,false,DarkGreen);cy+=16;}
            String("RFC:",52,115+extra,11.5,true,DarkGreen);String(r.Rfc,82,115+extra,11.5,color:DarkGreen);
            String("Periodo:",52,135+extra,11,true,DarkGreen);String(r.Period,95,135+extra,11,color:DarkGreen);
            double sy=192.25+extra;
            String("Resumen de impuestos",52,sy,12,true,DarkGreen);
            g.DrawLine(new XPen(Green,.65),Left,sy+6,Right,sy+6);
            var items=new[]{("ISR a pagar",r.Isr),("ISR sueldos y salarios a pagar",r.Payroll),("IVA a pagar",r.Vat)};
            for(int i=0;i<items.Length;i++)
            {
                // Rows are 40 pt apart. The amounts are right-aligned in a rectangle that ends at
                // x 560.
                double rowY=264.25+extra+i*40;
                String(items[i].Item1,52,rowY+0.5,11);
                g.DrawString(ApprovedPreloadPdf.Money(items[i].Item2),Font(12),new XSolidBrush(Text),new XRect(353,rowY-12,207,18),XStringFormats.CenterRight);
                g.DrawLine(new XPen(Line,.65),Left,rowY+16,Right,rowY+16);
            }
            // 416.25 falls below the third row's separator at 360.25 + extra.
            double totalY=416.25+extra;
            g.DrawRectangle(new XSolidBrush(Pale),Left,totalY,Width,44);
            String("Total a pagar",52,totalY+27,12,true);
            g.DrawString(ApprovedPreloadPdf.Money(r.Total),Font(12),new XSolidBrush(Text),new XRect(350,totalY+15,210,18),XStringFormats.CenterRight);
        }
        /// <summary>
        /// Adds a new page with its header when the needed height would pass Bottom. Example: y =
        /// 700 and needed = 37 gives 737 &gt; 723, so a new page starts.
        /// </summary>
        private void NextIfNeeded(double needed){if(y+needed<=Bottom)return;Page();}
        private void Section(PreloadPdfSection section)
        {
            NextIfNeeded(37);
            String(section.Title,Left,y,11.5,true,DarkGreen);
            g.DrawLine(new XPen(Green,.55),Left,y+7,Right,y+7);y+=23;
            foreach(var row in section.Rows)
            {
                const double labelWidth=385,valueWidth=132,size=10.4;
                var labelLines=Lines(row.Label,Font(size),labelWidth);
                var valueLines=Lines(row.Display,Font(size),valueWidth);
                // The row height comes from the taller column, at 11.6 pt per line plus 5.5, with
                // a minimum of 17.1. One line gives 17.1 and three lines give 40.3.
                int rowLines=Math.Max(labelLines.Count,valueLines.Count);
                double rowHeight=Math.Max(17.1,rowLines*11.6+5.5);
                NextIfNeeded(rowHeight+2);
                for(int i=0;i<labelLines.Count;i++)String(labelLines[i],Left,y+i*11.6,size);
                // Value lines are right-aligned between x 430 and 572. The rectangle starts 11 pt
                // above the baseline to line up with the label text.
                for(int i=0;i<valueLines.Count;i++)g.DrawString(valueLines[i],Font(size),new XSolidBrush(Text),new XRect(430,y-11+i*11.6,142,15),XStringFormats.CenterRight);
                // The separator sits under the row's last line.
                g.DrawLine(new XPen(Line,.55),Left,y+6+(rowLines-1)*11.6,Right,y+6+(rowLines-1)*11.6);
                y+=rowHeight;
            }
            // Notes that are blank or only whitespace are skipped.
            y+=3;foreach(var note in section.Notes.Where(x=>!string.IsNullOrWhiteSpace(x)))Note(note);y+=13;
        }
        private void Note(string note)
        {
            // Space is checked line by line, so a long note can continue on the next page.
            foreach(string line in Lines(note,Font(9.4,false,true),Width))
            {NextIfNeeded(14);g.DrawString(line,Font(9.4,false,true),new XSolidBrush(Muted),new XPoint(Left,y));y+=13;}
        }
        public void Detail()
        {
            // The first two sections share a page. The second Page call runs unconditionally, so
            // the remaining sections and the closing notes always start on a fresh page.
            Page();
            foreach(var section in r.Sections.Take(2))Section(section);
            Page();
            foreach(var section in r.Sections.Skip(2))Section(section);
            NextIfNeeded(42);
            String("Notas y alcance",Left,y,11.5,true,DarkGreen);g.DrawLine(new XPen(Green,.55),Left,y+7,Right,y+7);y+=24;
            foreach(string note in r.Notes){Note(note);y+=5;}
            // A fixed source note closes the document.
            Note("Fuentes: Ley del ISR y Ley del IVA vigentes; https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf · https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf");
        }
    }
}

/// <summary>
/// Resolves only the Carlito family. Bold maps to its own file, and italic is simulated because the
/// third argument asks PdfSharp to slant the face.
/// </summary>
public sealed class CarlitoPdfFontResolver:PdfSharp.Fonts.IFontResolver,PdfSharp.Fonts.IFontResolverMarker
{
    public static void Ensure()
    {
        // An existing fallback resolver is left in place.
        if(PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver==null)
            PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver=new CarlitoPdfFontResolver();
    }
    public PdfSharp.Fonts.FontResolverInfo? ResolveTypeface(string familyName,bool isBold,bool isItalic)
    {
        if(!familyName.Equals("Carlito",StringComparison.OrdinalIgnoreCase))return null;
        return new PdfSharp.Fonts.FontResolverInfo(isBold?"Carlito-Bold":"Carlito-Regular",false,isItalic);
    }
    public byte[]? GetFont(string faceName)
    {
        string? file=faceName switch{"Carlito-Regular"=>"Carlito-Regular.ttf","Carlito-Bold"=>"Carlito-Bold.ttf",_=>null};
        // Reads from disk on each call. A missing file makes File.ReadAllBytes throw.
        return file==null?null:File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory,"Fonts",file));
    }
}
