/*
 * Builds a side-by-side comparison of received VAT amounts taken from invoice and payment
 * documents against the subset that a bank-payment catalogue and invoice usage would select for
 * preloading. Each received VAT transfer entry is classified as eligible, not eligible or
 * indeterminate. For payment-complement entries the form is read from the matching payment node in
 * the parsed XML; invoice entries use the invoice's own form and usage. The per-row results are
 * then summed into five summary rows, with totals left null whenever any input is missing.
 */
using System.Globalization; using System.Text.Json; using System.Text.RegularExpressions; using System.Xml.Linq;
namespace ControlCfdiFiscal.Core;
public static class Pm601VatPreload
{
    /// <summary>Source: Guía SAT IVA PM 2024 p. 23 and catCFDI_V_4_20250508 c_FormaPago; SHA256 0B22C86E8783A8A9270F400478B46641C5D70BAC8065486FE2370AB444419F04.</summary>
    public const string Version = "IVA-PM601-guia2024-p23/catalogoCFDI4.0-20250508-v1";
    public const string Source = "Guía SAT IVA personas morales 2024, p.23: PUE por emisión y REP por FechaPago; uso G01/G03 de factura vinculada. Catálogo c_FormaPago, columna Bancarizado, archivo20250508: http://omawww.sat.gob.mx/tramitesyservicios/Paginas/documentos/catCFDI_V_4_20250508.xls SHA256 0B22C86E8783A8A9270F400478B46641C5D70BAC8065486FE2370AB444419F04. Selección documental condicionada; no reproduce backend SAT ni acredita vigencia/deducibilidad.";
    /// <summary>
    /// Read once, when the type is first used, from an embedded JSON resource; a missing or
    /// malformed resource makes every member of the class fail with a TypeInitializationException.
    /// </summary>
    private static readonly Catalogue Forms = JsonSerializer.Deserialize<Catalogue>(typeof(Pm601VatPreload).Assembly.GetManifestResourceStream("SatFormaPago20250508.json")!)!;
    private static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20"; private sealed record BankRow(string Code,string Description,string Bank,DateTime Start,DateTime? End); private sealed record Catalogue(string Source,string Sha256,string Version,BankRow[] Rows);
    /// <summary>
    /// Finds the single catalogue row for the code whose start and optional end range include the
    /// date, ends inclusive. It returns true for "Sí", false for "No", and null when no row matches
    /// or the label is anything else; two overlapping rows for one code make SingleOrDefault throw.
    /// </summary>
    public static bool? Banked(string code,DateTime date)=>Forms.Rows.SingleOrDefault(r=>r.Code==code&&r.Start<=date&&(r.End is null||date<=r.End))?.Bank is "Sí"?true:Forms.Rows.SingleOrDefault(r=>r.Code==code&&r.Start<=date&&(r.End is null||date<=r.End))?.Bank is "No"?false:null;
    public static Pm601VatPreloadComparison Build(Pm601Session s,Pm601FullResult? determination=null)
    {
        var paper=Pm601Determination.DocumentaryPaper(s);
        // These cash candidates feed only the documentary total, not the per-row classification
        // below.
        var taxes=Pm601Determination.CashTaxCandidates(s,paper).Where(t=>t.Direction=="Recibido"&&t.Tax=="002"&&t.Kind=="Traslado"&&t.Factor!="Exento").ToArray();
        var profile=s.Dossier.Profile;
        // Guía SAT IVA PM 2024, p. 23: PUE por emisión de su CFDI; REP por FechaPago.
        var documentary=paper.Taxes.Where(t=>t.Source.StartsWith("REP")||(t.Source.StartsWith("Facturado")&&paper.Dossier.Documents.Any(e=>e.Document.Uuid==t.Uuid&&e.Document.Type=="I"&&e.Document.PaymentMethod=="PUE"&&profile.Contains(e.Document.IssuedAt)))).Where(t=>t.Direction=="Recibido"&&t.Tax=="002"&&t.Kind=="Traslado"&&t.Factor!="Exento").ToArray();
        // ToDictionary throws if two documents share a UUID, ignoring case; pays caches the Pago
        // nodes per complement so each XML is parsed once.
        var by=s.Dossier.Documents.ToDictionary(e=>e.Document.Uuid,StringComparer.OrdinalIgnoreCase); var pays=new Dictionary<string,XElement[]>(StringComparer.OrdinalIgnoreCase); var rows=new List<Pm601VatPreloadDetail>();
        foreach(var t in documentary)
        {
            // Indexing throws if the entry's UUID is absent from the dossier.
            var doc=by[t.Uuid]; string form,usage; bool? eligible;
            if(t.Source.StartsWith("REP",StringComparison.Ordinal))
            {
                if(!pays.TryGetValue(t.Uuid,out var all))pays[t.Uuid]=all=Pm601Determination.Xml(doc).Descendants(P+"Pago").ToArray();
                // Keeps payment nodes whose FechaPago parses to exactly the entry date and that
                // relate to the entry's invoice; a missing form attribute becomes an empty string
                // before Distinct.
                var forms=all.Where(n=>DateTime.TryParse((string?)n.Attribute("FechaPago"),CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)&&d==t.Date&&n.Elements(P+"DoctoRelacionado").Any(x=>string.Equals((string?)x.Attribute("IdDocumento"),t.InvoiceUuid,StringComparison.OrdinalIgnoreCase))).Select(n=>(string?)n.Attribute("FormaDePagoP")??"").Distinct().ToArray();
                // Eligibility is only looked up for exactly one non-empty form with the linked
                // invoice present; nodes carrying forms A and B give two forms, so the form is
                // marked ambiguous and eligibility stays null.
                form=forms.Length==1?forms[0]:"Indeterminada: forma/relación ambigua"; usage=by.TryGetValue(t.InvoiceUuid,out var linked)?linked.Document.Usage:"Factura faltante"; eligible=forms.Length==1&&form.Length>0&&by.ContainsKey(t.InvoiceUuid)?Banked(form,t.Date):null;
            }
            else { form=doc.Document.PaymentForm; usage=doc.Document.Usage; eligible=form.Length>0&&usage.Length>0?Banked(form,t.Date):null; }
            // Runs after the catalogue lookup, so a usage outside G01/G03 turns a bank-backed true
            // into false, while an empty or missing usage forces null.
            if(usage.Length==0||usage=="Factura faltante"){eligible=null;} else if(!new[]{"G01","G03"}.Contains(usage)){eligible=false;}
            // A missing peso amount overrides every earlier outcome with null, so an unconverted
            // amount is never treated as eligible.
            if(t.AmountMxn is null){eligible=null;} string why=eligible switch{true=>"Candidato documental: Bancarizado Sí y uso G01/G03; condicionado a cobertura, vigencia, pago y requisitos legales de acreditamiento.",false=>"Fuera de selección documental bancaria/G01-G03; NO significa no acreditable. Revisar requisitos legales y otros supuestos.",null=>"Indeterminado: forma opcional/desconocida, uso/vínculo/conversión inválidos o parcialidad pendiente; no se sustituye por cero."};
            // Period-only entries keep no date and use their period label; others are labelled by
            // month, such as 2024-03.
            rows.Add(new(t.Source,t.Uuid,t.InvoiceUuid,t.PeriodOnly.Length>0?null:t.Date,t.PeriodOnly.Length>0?t.PeriodOnly:t.Date.ToString("yyyy-MM",CultureInfo.InvariantCulture),form,usage,t.Rate,t.Factor,t.BaseMxn,t.AmountMxn,eligible,why+" "+t.Status));
        }
        // Both sums become null when there are no inputs or any input is unknown, so a partial
        // total is never reported. The confirmed figure is used only when the IVA obligation has
        // exactly the reviewed state; Single throws unless exactly one matching field or
        // obligation exists.
        var documentaryTotal=taxes.Length>0&&!taxes.Any(t=>t.AmountMxn is null)?taxes.Sum(t=>t.AmountMxn):null; var eligibleRows=rows.Where(d=>d.ElegiblePrecarga==true).ToArray(); var preload=rows.Count>0&&!rows.Any(d=>d.ElegiblePrecarga is null)?eligibleRows.Sum(d=>d.IvaMxn):null; var ivaRow=s.Fields.Single(f=>f.Codigo=="VAT_CREDITABLE"); var ivaCreditable=determination?.Obligations.Single(o=>o.Codigo=="IVA").Estado=="Determinado revisable"?ivaRow.Considerado:null; static string Ids(IEnumerable<Pm601VatPreloadDetail> rows)=>string.Join(" ",rows.SelectMany(d=>new[]{d.Uuid,d.IdDocumento}).Where(id=>id.Length>0).Distinct());
        var listedIds=Ids(rows);
        // The difference is computed only when both sums are known: a total of 1600 and a preload
        // of 1200 give 400, listing the IDs of rows not eligible.
        return new([new("Total documental completo",documentaryTotal,documentaryTotal is null?"Indeterminado: faltan datos":"Potencial, no confirmado","PUE candidato + REP DR por FechaPago, todas las formas/usos; no facturaPPD ni impuestosP duplicados",Version,Source,string.Join(" ",taxes.SelectMany(t=>new[]{t.Uuid,t.InvoiceUuid}).Where(i=>i.Length>0).Distinct())),new("Candidato precarga SAT",preload,preload is null?"Indeterminado":"Candidato documental condicionado","PUE por emisión + REP por FechaPago; Bancarizado Sí conforme catálogo con fechas de vigencia y uso G01/G03 de factura. Sin doble suma PPD/REP",Version,Source,Ids(eligibleRows)),new("Catálogo / cobertura",null,"Revisión requerida","Archivo de catálogo20250508 con vigencia desde2022-01-01, sin fin registrado. No garantiza cambios posteriores del backend2026; forma99 Opcional queda indeterminada",Version,Source,listedIds),new("IVA acreditable confirmado",ivaCreditable,ivaCreditable is null?"Pendiente de revisión fiscal":"Considerado expresamente revisado","Valor VAT_CREDITABLE solo cuando IVA supera las revisiones del motor; conserva captura/ajuste separados",Version,Source,listedIds),new("Diferencia documental - candidato precarga",documentaryTotal is not null&&preload is not null?documentaryTotal-preload:null,"Revisar diferencias; no exclusión fiscal automática","Resto por forma/uso u otros datos: revisar acreditamiento aunque no aparezca en selección documental",Version,Source,Ids(rows.Where(d=>d.ElegiblePrecarga is not true)))],rows);
    }
}
