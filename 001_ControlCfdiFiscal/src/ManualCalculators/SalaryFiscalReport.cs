/*
 * Turns a computed salary result into an informational payroll receipt in three forms: plain text
 * lines, a WPF FlowDocument for screen and print, and a share link. Lines is the single ordered
 * source of text. Text and WhatsAppUri join its summary part, and Build lays out the summary again
 * as tables and then reuses Lines for the optional breakdown. Open shows a non-modal preview
 * window that rebuilds the document from the same snapshot whenever the breakdown toggle or the
 * print button is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ControlCfdiFiscal.ManualCalculators
{
    public static class SalaryFiscalReport
    {
        /// <summary>
        /// Shorthand so every amount goes through SalaryFiscalEngine.Money; nullable values are
        /// handed over unchanged.
        /// </summary>
        static string M(decimal? n) => SalaryFiscalEngine.Money(n);
        /// <summary>
        /// Shows days with the invariant culture and the month padded to two digits, or "Pendiente"
        /// when days are null; for example, 15 days with payment month 3 gives "&lt;period
        /// name&gt;, 15 días · pago &lt;year&gt;-03".
        /// </summary>
        public static string Period(SalaryResult r) => SalaryFiscalEngine.PeriodName(r.Input.Period) + ", " + (r.Input.PeriodDays.HasValue ? r.Input.PeriodDays.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : "Pendiente") + " días · pago " + r.Input.Year + "-" + r.Input.PaymentMonth.ToString("00");
        /// <summary>
        /// A lazy iterator whose fixed order is the receipt layout: the summary ends at the
        /// disclaimer, and the rest is the breakdown. Build finds the breakdown by the exact text
        /// "DESGLOSE DEL ISR", so renaming that header breaks the printed detail.
        /// </summary>
        static IEnumerable<string> Lines(SalaryResult r, bool detail) {
            yield return "RECIBO DE NÓMINA · INFORMATIVO";
            if(r.Input.Example) yield return "EJEMPLO FICTICIO · SUSTITUIR CANTIDADES";
            yield return "Trabajador: " + (string.IsNullOrWhiteSpace(r.Input.Worker) ? "Sin capturar" : r.Input.Worker);
            yield return "Patrón: " + (string.IsNullOrWhiteSpace(r.Input.Employer) ? "Sin capturar" : r.Input.Employer);
            yield return "Periodo: "+Period(r);
            yield return "PERCEPCIONES";
            yield return "Sueldo base: "+M(r.Input.Salary);
            // Always prints a zero subsidy to deliver, whatever the input holds.
            yield return "Subsidio para el empleo a entregar: $0.00";
            yield return "Bonos: "+M(r.Input.Bonus);
            yield return "Gratificaciones: "+M(r.Input.Gratuity);
            yield return "Total percepciones: "+M(r.Perceptions);
            yield return "DEDUCCIONES";
            // A null Isr passes null to M, so the pending state shows as whatever Money renders
            // for null.
            yield return "ISR: "+M(r.Isr?.Withheld);
            // With no IMSS result, the IMSS and CEAV lines show a pending text instead of an
            // amount.
            yield return "IMSS: " + (r.Imss is null ? "Pendiente de cuotas" : M(r.Imss.WorkerMonthly));
            yield return "Cesantía y vejez: " + (r.Imss is null ? "Pendiente de cuotas" : M(r.Imss.WorkerCeav));
            yield return "Otras deducciones: "+M(r.Input.OtherDeduction);
            yield return "Total deducciones: "+M(r.Deductions);
            yield return "NETO PAGADO: "+M(r.Net);
            // Each pending reason gets its own prefixed line, ISR reasons first and then
            // contribution reasons.
            foreach(string c in r.IsrPending) yield return "ISR pendiente: "+c;
            foreach(string c in r.ImssPending) yield return "Cuotas pendientes: "+c;
            yield return "________________________    ________________________";
            yield return "Firma del trabajador                    Firma del patrón";
            yield return "Cálculo estimado. Recibo informativo sin timbrado; no sustituye CFDI de nómina.";
            // Without detail the sequence stops here, so Text and the share link carry only the
            // summary.
            if(!detail) yield break;
            yield return "DESGLOSE DEL ISR";
            // The ISR header is emitted even when Isr is null; only the figures inside depend on
            // it.
            var i=r.Isr; if(i is not null){yield return "Base gravable: "+M(i.Base);yield return "Límite inferior: "+M(i.Lower);yield return "Excedente: "+M(i.Excess);yield return "Tasa: "+SalaryFiscalEngine.Pct(i.Rate);yield return "Impuesto marginal: "+M(i.Marginal);yield return "Cuota fija: "+M(i.Fixed);yield return "ISR a cargo: "+M(i.Gross);yield return "Subsidio mensual de referencia: " + M(i.MonthlySubsidy);yield return "Subsidio máximo disponible del periodo: " + M(i.MaximumSubsidy);yield return "Subsidio previo capturado en el mes: " + M(r.Input.SubsidyAlreadyApplied);yield return "Límite de ingreso del periodo: " + M(i.IncomeLimit);yield return "Subsidio aplicado: " + M(i.AppliedSubsidy);yield return "ISR a retener: " + M(i.Withheld);}
            // A null risk premium prints "Pendiente" and is still followed by the percent sign.
            yield return "DESGLOSE DEL IMSS"; yield return "SBC diario capturado: "+M(r.Input.Sbc)+" · Prima de riesgo: "+(r.Input.RiskPercent is null ? "Pendiente" : r.Input.RiskPercent.GetValueOrDefault().ToString(CultureInfo.InvariantCulture))+"%";
            // Writes one line per month of day counts and the SBC applied, then one line per
            // contribution row. The absorbed worker share is added only when it is above zero,
            // followed by the monthly and bimonthly sums and the totals.
            var x=r.Imss; if(x is not null){foreach(var d in x.Days) yield return d.Year+"-"+d.Month.ToString("00")+": D="+d.Days+", I="+d.Incapacity+", F="+d.Absence+", P="+d.AlreadyApplied+", A="+d.AppliedAbsence+"; E&M/GMP="+d.EmDays+", RT/IV/Guard/CEAV="+d.OtherDays+", Retiro/Infonavit="+d.RetirementDays+"; UMA="+M(d.Uma)+", SM="+M(d.Minimum)+", SBC aplicado="+M(d.AppliedSbc);foreach(var q in x.Rows) yield return q.Label+": patrón "+q.EmployerRate+" "+M(q.Employer)+"; obrero "+q.WorkerRate+" "+M(q.Worker)+(q.Absorbed>0?"; cuota obrera absorbida "+M(q.Absorbed):"");yield return "Suma IMSS (mensual): patrón "+M(x.EmployerMonthly)+"; obrero "+M(x.WorkerMonthly);yield return "Suma Infonavit y RCV (bimestral): patrón "+M(x.EmployerRcvHousing)+"; obrero "+M(x.WorkerCeav);yield return "Total patrón: "+M(x.EmployerTotal)+"; total obrero: "+M(x.WorkerTotal);}
            // Notes are added in their stored order. Source references are chosen by year: 2025
            // gets one set and any other year gets the second.
            yield return "CAPTURA Y ALCANCE"; yield return "Cuota diaria mínima confirmada: "+(r.Input.DailyMinimum?"Sí":"No")+"; mes únicamente salario mínimo: "+(r.Input.OnlyMinimumInMonth?"Sí":"No"); foreach(string n in r.Notes) yield return n; yield return "Fuentes: art. 96 LISR · https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf"; yield return "Anexo 8 RMF "+r.Input.Year+" · "+IsrSource(r.Input.Year); yield return "Subsidio "+r.Input.Year+" · "+(r.Input.Year==2025?"https://sidof.segob.gob.mx/notas/docFuente/5746529":"https://sidof.segob.gob.mx/notas/docFuente/5777649");
            yield return "LSS arts. 31/36/168 y segundo transitorio DOF 16-12-2020 · https://www.diputados.gob.mx/LeyesBiblio/pdf/LSS.pdf";
            yield return "CEAV gradual, columna "+r.Input.Year+" · https://sidof.segob.gob.mx/notas/docFuente/5607729";
            yield return "UMA "+r.Input.Year+" · "+(r.Input.Year==2025?"https://www.inegi.org.mx/temas/uma/":"https://www.inegi.org.mx/contenidos/saladeprensa/boletines/2026/uma/uma2026.pdf");
            // The timestamp includes the UTC offset, so a printed receipt records the time zone it
            // was generated in.
            yield return "Control CFDI Integral · Sueldos y salarios · Generado "+r.Generated.ToString("yyyy-MM-dd HH:mm zzz");
        }
        /// <summary>
        /// Only 2025 maps to its own annex; every other year falls to the second reference.
        /// </summary>
        static string IsrSource(int year)=>year==2025?"https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/anexos/Anexo8_RMF2025-30122024.pdf":"https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/anexos/Anexo-8-RMF-2026_DOF-28122025.pdf";
        /// <summary>
        /// Joins with the platform's line separator.
        /// </summary>
        public static string Text(SalaryResult r,bool detail=false)=>string.Join(Environment.NewLine,Lines(r,detail));
        /// <summary>
        /// Escaping the summary with Uri.EscapeDataString keeps line breaks, accents and symbols
        /// intact inside the query parameter; the breakdown is never shared.
        /// </summary>
        public static string WhatsAppUri(SalaryResult r) => "https://wa.me/?text="+Uri.EscapeDataString(Text(r,false));
        /// <summary>
        /// Rebuilds the summary by hand instead of from Lines, so a wording change in one place is
        /// not reflected in the other. The fixed page size is replaced by the printable area when
        /// printing.
        /// </summary>
        public static System.Windows.Documents.FlowDocument Build(SalaryResult r,bool detail=false){
            var doc=new System.Windows.Documents.FlowDocument{FontFamily=new System.Windows.Media.FontFamily("Segoe UI"),FontSize=11,PagePadding=new System.Windows.Thickness(38),ColumnWidth=740,PageWidth=816,PageHeight=1056,Foreground=System.Windows.Media.Brushes.Black};
            // Local helper that appends one paragraph with a 6-unit bottom gap; bold headings use
            // SemiBold.
            void P(string text,bool strong=false,double size=11)=>doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)){Margin=new System.Windows.Thickness(0,0,0,6),FontWeight=strong?System.Windows.FontWeights.SemiBold:System.Windows.FontWeights.Normal,FontSize=size});
            P("RECIBO DE NÓMINA · INFORMATIVO",true,18);if(r.Input.Example)P("EJEMPLO FICTICIO · SUSTITUIR CANTIDADES",true,11);P("Trabajador: " + (r.Input.Worker.Length == 0 ? "Sin capturar" : r.Input.Worker));P("Patrón: " + (r.Input.Employer.Length == 0 ? "Sin capturar" : r.Input.Employer));P("Periodo: "+Period(r));
            // Four columns pair label and amount on each side. Even-indexed cells are left-aligned
            // and odd-indexed ones right-aligned, so amounts line up on the right. Cell appends a
            // row to the single row group in call order.
            var table=new System.Windows.Documents.Table{CellSpacing=0,Margin=new System.Windows.Thickness(0,8,0,12)};foreach(double w in new[]{220,120,220,120})table.Columns.Add(new System.Windows.Documents.TableColumn{Width=new System.Windows.GridLength(w)});var group=new System.Windows.Documents.TableRowGroup();table.RowGroups.Add(group);void Cell(string a,string b,string c,string d,bool bold=false){var row=new System.Windows.Documents.TableRow();group.Rows.Add(row);foreach(var v in new[]{(a,0),(b,1),(c,2),(d,3)}){row.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(v.Item1)){Margin=new System.Windows.Thickness(0),TextAlignment=v.Item2%2==0?System.Windows.TextAlignment.Left:System.Windows.TextAlignment.Right,FontWeight=bold?System.Windows.FontWeights.SemiBold:System.Windows.FontWeights.Normal}){Padding=new System.Windows.Thickness(5,7,5,7),BorderBrush=System.Windows.Media.Brushes.LightGray,BorderThickness=new System.Windows.Thickness(0,0,0,1)});}}
            // Pending reasons print here without the "ISR pendiente"/"Cuotas pendientes" prefixes
            // used in Lines. The signature block is a two-column table so both lines sit side by
            // side.
            Cell("PERCEPCIONES","","DEDUCCIONES","",true);Cell("Sueldo base",M(r.Input.Salary),"ISR",M(r.Isr?.Withheld));Cell("Subsidio a entregar","$0.00","IMSS",M(r.Imss?.WorkerMonthly));Cell("Bonos",M(r.Input.Bonus),"Cesantía y vejez",M(r.Imss?.WorkerCeav));Cell("Gratificaciones",M(r.Input.Gratuity),"Otras deducciones",M(r.Input.OtherDeduction));Cell("Total percepciones",M(r.Perceptions),"Total deducciones",M(r.Deductions),true);doc.Blocks.Add(table);P("NETO PAGADO: "+M(r.Net),true,17);foreach(string c in r.IsrPending.Concat(r.ImssPending))P(c);var sign=new System.Windows.Documents.Table{Margin=new System.Windows.Thickness(0,38,0,12)};sign.Columns.Add(new System.Windows.Documents.TableColumn{Width=new System.Windows.GridLength(340)});sign.Columns.Add(new System.Windows.Documents.TableColumn{Width=new System.Windows.GridLength(340)});var group2=new System.Windows.Documents.TableRowGroup();var two=new System.Windows.Documents.TableRow();group2.Rows.Add(two);sign.RowGroups.Add(group2);foreach(string text in new[]{"Firma del trabajador","Firma del patrón"})two.Cells.Add(new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("____________________________\n"+text)){TextAlignment=System.Windows.TextAlignment.Center,Margin=new System.Windows.Thickness(0)}));doc.Blocks.Add(sign);P("Cálculo estimado. Recibo informativo sin timbrado; no sustituye CFDI de nómina.");if(!detail)return doc;
            // SkipWhile drops every line before the ISR breakdown header, so the breakdown text
            // comes only from Lines. If that header ever stops matching, nothing is added.
            // KeepWithNext keeps a section header on the same page as its first line.
            foreach(string text in Lines(r,true).SkipWhile(l=>l!="DESGLOSE DEL ISR")){bool headers=text=="PERCEPCIONES"||text=="DEDUCCIONES"||text=="DESGLOSE DEL ISR"||text=="DESGLOSE DEL IMSS"||text=="CAPTURA Y ALCANCE";bool title=text.StartsWith("RECIBO DE NÓMINA")||text.StartsWith("NETO PAGADO");doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)){Margin=new System.Windows.Thickness(0,headers||title?8:0,0,3),FontSize=title?16:11,FontWeight=headers||title?System.Windows.FontWeights.SemiBold:System.Windows.FontWeights.Normal,KeepWithNext=headers});}return doc;
        }
        /// <summary>
        /// Uses only the snapshot, so later edits to the calculator do not change an open preview.
        /// Toggling the checkbox swaps in a newly built document. The reader's own print is
        /// disabled, so printing goes through the license check, then the dialog. A cancelled
        /// dialog stops silently. Printing builds a separate copy sized to the printable area,
        /// which leaves the on-screen document untouched.
        /// </summary>
        public static void Open(System.Windows.Window owner,SalaryResult snapshot){var win=new System.Windows.Window{Title="Recibo de nómina · informativo",Owner=owner,Width=700,Height=680,MinWidth=440,MinHeight=360,WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner,Background=System.Windows.Media.Brushes.White};var panel=new System.Windows.Controls.DockPanel();var toolbar=new System.Windows.Controls.WrapPanel{Margin=new System.Windows.Thickness(10)};var print=new System.Windows.Controls.Button{Content="Imprimir",Padding=new System.Windows.Thickness(14,5,14,5),MinHeight=32};toolbar.Children.Add(print);var detail=new System.Windows.Controls.CheckBox{Content="Incluir desgloses",VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new System.Windows.Thickness(12,0,0,0)};toolbar.Children.Add(detail);System.Windows.Controls.DockPanel.SetDock(toolbar,System.Windows.Controls.Dock.Top);panel.Children.Add(toolbar);var viewer=new System.Windows.Controls.FlowDocumentReader{Document=Build(snapshot,false),ViewingMode=System.Windows.Controls.FlowDocumentReaderViewingMode.Page,IsFindEnabled=false,IsPrintEnabled=false,IsTwoPageViewEnabled=false,IsScrollViewEnabled=true};panel.Children.Add(viewer);detail.Checked+=(_,_)=>viewer.Document=Build(snapshot,true);detail.Unchecked+=(_,_)=>viewer.Document=Build(snapshot,false);print.Click+=(_,_)=>{if(!ControlCfdiFiscal.Services.LicensingAccess.EnsurePdfOrPrint(win))return;var d=new System.Windows.Controls.PrintDialog();if(d.ShowDialog()!=true)return;var copy=Build(snapshot,detail.IsChecked==true);copy.PageWidth=d.PrintableAreaWidth;copy.PageHeight=d.PrintableAreaHeight;d.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)copy).DocumentPaginator,"Recibo informativo "+Period(snapshot));};win.Content=panel;win.Show();}
    }
}
