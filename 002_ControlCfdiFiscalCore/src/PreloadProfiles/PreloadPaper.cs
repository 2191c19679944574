/*
 * Holds a taxpayer's preloaded cash, payroll and retention records and derives monthly totals from
 * the cash rows. Span picks rows by direction and month; Income, Expenses, Tax and Coverage build
 * on it. Sum makes any unknown amount yield an unknown total. PayrollIdentities reads each payroll
 * receiver's Curp from the matching dossier document's XML.
 */
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public sealed record PreloadPaper(PreloadContext Context, Dossier Dossier,
    IReadOnlyList<PreloadCash> Cash, IReadOnlyList<PreloadPayroll> Payroll,
    IReadOnlyList<PreloadRetention> Retentions, IReadOnlyList<PreloadIssue> Issues,
    string Fingerprint, bool OtherIncomeRegimes)
{
    public IReadOnlyList<PreloadPayrollIdentity> PayrollIdentities()
    { XNamespace nom="http://www.sat.gob.mx/nomina12"; return Payroll.Select(p=>{var r=Resico.ResicoCashPaper.Xml(Dossier.Documents.Single(d=>d.Document.Uuid==p.Uuid)).Descendants(nom+"Receptor").SingleOrDefault();return new PreloadPayrollIdentity(p.Uuid,p.Worker,((string?)r?.Attribute("Curp")??"").Trim().ToUpperInvariant());}).ToArray(); }
    /// <summary>
    /// Example: [1,2] gives 3, [1,null] gives null, and [] gives null, or 0 when
    /// emptyIsAssumedZero.
    /// </summary>
    public static decimal? Sum(IEnumerable<decimal?> values,bool emptyIsAssumedZero=false){ var v=values.ToArray(); if(v.Length==0)return emptyIsAssumedZero?0m:null; return v.Any(x=>x is null)?null:v.Sum(x=>x!.Value); }
    /// <summary>
    /// The month is parsed from Period starting at index 5, so "2024-03" gives 3; rows whose
    /// remainder is not an integer are dropped.
    /// </summary>
    public IEnumerable<PreloadCash> Span(string side,int first,int last)=>Cash.Where(r=>r.Direction==side && r.Period.Length>=5 && int.TryParse(r.Period.AsSpan(5),out var m) && m>=first && m<=last);
    public decimal? Income(int first,int last)=>Sum(Span("Emitido",first,last).Select(r=>r.LinkValid?r.NetBasis:null));
    /// <summary>
    /// Any unlinked row or undecided expense flag makes the total unknown; with no rows it is 0,
    /// whereas Income gives null.
    /// </summary>
    public decimal? Expenses(int first,int last){ var rows=Span("Recibido",first,last).ToArray(); return rows.Any(r=>!r.LinkValid || r.ExpenseCandidate is null)?null: Sum(rows.Where(r=>r.ExpenseCandidate==true).Select(r=>r.NetBasis),true); }
    /// <summary>
    /// Exempt taxes count as zero. With subtractSupplierRetention, retentions with code 002 are
    /// subtracted and the result is floored at zero, so 160 issued minus 200 withheld gives 0.
    /// </summary>
    public decimal? Tax(string side,string kind,string code,int first,int last,bool candidate=false,bool subtractSupplierRetention=false){ var all=Span(side,first,last).ToArray(); if(all.Length==0)return null; if(candidate && all.Any(r=>r.VatCandidate is null))return null; var rows=candidate?all.Where(r=>r.VatCandidate==true).ToArray():all; if(rows.Any(r=>!r.LinkValid||!r.VatComplete))return null; var issued=Sum(rows.SelectMany(r=>r.Taxes).Where(t=>t.Kind==kind&&t.Code==code).Select(t=>t.Factor=="Exento"?0m:t.Amount),true); if(!subtractSupplierRetention||issued is null)return issued; var withheld=Sum(rows.SelectMany(r=>r.Taxes).Where(t=>t.Kind=="Retención"&&t.Code=="002").Select(t=>t.Amount),true); return withheld is null?null:Math.Max(0,issued.Value-withheld.Value); }
    /// <summary>
    /// One entry per month from first to last inclusive; the note is chosen in order: no rows, then
    /// a pending link or basis, then available.
    /// </summary>
    public IReadOnlyList<PreloadCoverage> Coverage(int first,int last)=>Enumerable.Range(first,last-first+1).Select(m=>{var rows=Span("Emitido",m,m).ToArray();return new PreloadCoverage($"{Context.Taxpayer.Year}-{m:00}",rows.Length,Income(m,m),string.Join(" ",rows.SelectMany(r=>new[]{r.SourceUuid,r.InvoiceUuid}).Distinct()),rows.Length==0?"Sin cobros XML cargados; no acredita cero operaciones":rows.Any(r=>!r.LinkValid||r.NetBasis is null)?"Fuente/conversión/vínculo pendiente":"XML disponibles; cobertura y pago efectivo por revisar");}).ToArray();
}
