using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ControlCfdiFiscal.Core.Resico;
namespace ControlCfdiFiscal.Core.Diot;
public static class DiotExtraction
{
    static readonly XNamespace C="http://www.sat.gob.mx/cfd/4",P="http://www.sat.gob.mx/Pagos20";
    /// <summary>
    /// Returns "" when the element or attribute is missing, so string comparisons elsewhere never
    /// meet null.
    /// </summary>
    static string A(XElement? e,string name)=>(string?)e?.Attribute(name) ?? "";
    /// <summary>
    /// Parses with the invariant culture and accepts only a sign and a decimal point, so "1,000.00"
    /// or an exponent gives null, not zero.
    /// </summary>
    static decimal? N(XElement e,string name)=>decimal.TryParse(A(e,name),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)?v:null;
    static DateTime? Date(XElement e,string name)=>DateTime.TryParse(A(e,name),CultureInfo.InvariantCulture,DateTimeStyles.None,out var v)?v:null;
    /// <summary>
    /// MXN gives 1, and another currency gives its rate only if it is positive. For example, USD
    /// with 17.5 gives 17.5, while USD with 0 or no rate gives null, which turns every amount
    /// multiplied by it into null.
    /// </summary>
    static decimal? Fx(string currency,decimal? rate)=>currency=="MXN"?1:(rate is >0?rate:null);
    /// <summary>
    /// Joins the entries' Sha256 values with "|" in argument order, so Hash(rep, invoice) differs
    /// from Hash(invoice, rep).
    /// </summary>
    static string Hash(params ImportedDocument[] documents)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", documents.Select(d=>d.Sha256)))));
    static DiotOriginalCfdi Original(CfdiDocument document)
    {
        // Document-level IVA transfers are preferred, and concept-level ones are used only when
        // there are none, so the two levels are never added together.
        var documentVat=document.Taxes.Where(t=>t.Level=="Comprobante" && t.Kind=="Traslado" && t.Tax=="002").ToArray();
        var source=documentVat.Length>0?documentVat:document.Taxes.Where(t=>t.Level=="Concepto" && t.Kind=="Traslado" && t.Tax=="002").ToArray();
        var taxedAmounts=source.Where(t=>t.Factor!="Exento").ToArray();
        // Exempt lines are excluded. The VAT is null when no taxed line remains or when any taxed
        // line lacks an amount; otherwise 160 and 16 sum to 176.
        decimal? vat=taxedAmounts.Length==0 || !taxedAmounts.All(t=>t.Amount.HasValue)?null:taxedAmounts.Sum(t=>t.Amount!.Value);
        // Concepts are listed by number, for example "1. Renta | 2. Luz".
        return new(document.Uuid,document.Currency,document.Subtotal,vat,document.Total,string.Join(" | ",document.Concepts.OrderBy(c=>c.Number).Select(c=>c.Number+". "+c.Description)));
    }
    /// <summary>
    /// Sorting by UUID makes the fingerprint independent of dossier order; any added, removed or
    /// re-hashed document changes it.
    /// </summary>
    public static string CoverageFingerprint(Dossier dossier)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",dossier.Documents.OrderBy(d=>d.Document.Uuid,StringComparer.OrdinalIgnoreCase).Select(d=>d.Document.Uuid+":"+d.Sha256)))));
    public static IReadOnlyList<DiotSource> Build(Dossier dossier)
    {
        var profile=dossier.Profile;
        // Case-insensitive grouping makes differently cased copies of a UUID one group. Later code
        // reads entry [0] and treats Length>1 as a duplicate conflict.
        var docs=dossier.Documents.GroupBy(e=>e.Document.Uuid,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.OrdinalIgnoreCase);
        var rows=new List<DiotSource>();
        foreach(var group in docs.Values.Where(g=>g[0].Document.Type=="I" && g[0].Document.Direction(profile)=="Recibido"))
        {
            var d=group[0].Document;
            // Invoices are filtered by issue date; REP rows are filtered by payment date instead.
            if(!profile.Contains(d.IssuedAt)) continue;
            if(d.PaymentMethod=="PPD")
            {
                var ppdTax=d.Taxes.Where(t=>t.Level=="Concepto" && t.Kind=="Traslado" && t.Tax=="002").Select(t=>(t.Rate,t.Factor)).Distinct().ToArray();
                // The placeholder has no paid date or amounts. Rate and factor are filled only
                // when exactly one distinct (Rate, Factor) pair exists. The evidence checks
                // duplicates first, then mixed rates, then the unknown payment. The ":PPD" key
                // suffix is what the removal step matches.
                rows.Add(new(d.Uuid+":PPD",d.Uuid,d.Uuid,Hash(group[0]),d.IssuerRfc,d.IssuerName,null,"Factura PPD sin pago asociado en este registro",d.Currency,null,null,null,ppdTax.Length==1?ppdTax[0].Rate:null,ppdTax.Length==1?ppdTax[0].Factor:"","",group.Length>1?"UUID duplicado/conflictivo; conciliar antes de revisar.":ppdTax.Length!=1?"Factura PPD con tasas mixtas/sin desglose: soporte por tasa requerido; no sumar total como una sola operación.":"Pago efectivo del periodo desconocido hasta conciliar REP o soporte."));
            }
            else if(d.PaymentMethod=="PUE")
            {
                var fx=Fx(d.Currency,d.ExchangeRate);
                var ivaLines=d.Taxes.Where(t=>t.Level=="Concepto" && t.Kind=="Traslado" && t.Tax=="002").ToArray();
                var taxedConcepts=ivaLines.Select(t=>t.ConceptNumber).ToHashSet();
                // One row is made per IVA transfer line. The index i in the key keeps keys unique
                // when a concept has several IVA lines.
                for(int i=0;i<ivaLines.Length;i++)
                {
                    var t=ivaLines[i]; var ConceptNumber=t.ConceptNumber;
                    var concept=ConceptNumber is int number ? d.Concepts.FirstOrDefault(x=>x.Number==number) : null;
                    // The concept's IVA withholding goes on its first IVA line only, so it is not repeated.
                    var withheld=Array.FindIndex(ivaLines,x=>x.ConceptNumber==ConceptNumber)==i?d.Taxes.Where(x=>x.Level=="Concepto" && x.Kind=="Retención" && x.Tax=="002" && x.ConceptNumber==ConceptNumber).Sum(x=>x.Amount)*fx:null;
                    // Exempt lines report VAT 0 rather than their Amount, which may be absent.
                    rows.Add(new(d.Uuid+":C:"+t.ConceptNumber+":"+i,d.Uuid,d.Uuid,Hash(group[0]),d.IssuerRfc,d.IssuerName,d.IssuedAt,"PUE documental",d.Currency,t.Base*fx,t.Factor=="Exento"?0:t.Amount*fx,withheld,t.Rate,t.Factor,concept?.TaxObject??"",group.Length>1?"UUID duplicado/conflictivo.":"PUE es indicio documental; confirmar pago efectivo y procedencia."));
                }
                // Concepts without any IVA transfer get one row with base Amount minus Discount,
                // for example 100-10 at fx 1 gives 90. TaxObject 01 or 03 becomes "No objeto"; any
                // other value becomes "Sin desglose".
                foreach(var c in d.Concepts.Where(c=>!taxedConcepts.Contains(c.Number)))
                {
                    var treatment=c.TaxObject switch{"01"=>"No objeto","03"=>"No objeto",_=>"Sin desglose"};
                    rows.Add(new(d.Uuid+":C:"+c.Number+":N",d.Uuid,d.Uuid,Hash(group[0]),d.IssuerRfc,d.IssuerName,d.IssuedAt,"PUE documental",d.Currency,(c.Amount-c.Discount)*fx,null,null,null,treatment,c.TaxObject,treatment=="Sin desglose"?"Concepto objeto de impuesto sin traslado detallado; revisar.":"PUE es indicio documental; confirmar pago."));
                }
            }
        }
        foreach(var group in docs.Values.Where(g=>g[0].Document.Type=="P" && g[0].Document.Direction(profile)=="Recibido"))
        {
            var doc=group[0];
            var pagos=ResicoCashPaper.Xml(doc).Descendants(P+"Pago").ToArray();
            for(int pi=0;pi<pagos.Length;pi++)
            {
                var pg=pagos[pi]; var paid=Date(pg,"FechaPago");
                // Payments with an unparseable FechaPago or outside the period are skipped
                // entirely.
                if(paid is not DateTime pd || !profile.Contains(pd)) continue;
                var fx=Fx(A(pg,"MonedaP"),N(pg,"TipoCambioP"));
                var dr=pg.Elements(P+"DoctoRelacionado").ToArray();
                for(int di=0;di<dr.Length;di++)
                {
                    var r=dr[di];
                    var inv=A(r,"IdDocumento").ToUpperInvariant();
                    // If no invoice is found, relatedGroup stays null, the row falls back to the
                    // REP's issuer data, and its evidence says the original is missing.
                    docs.TryGetValue(inv,out var relatedGroup);
                    var invoiceEntry=relatedGroup?.FirstOrDefault();
                    var invoice=invoiceEntry?.Document;
                    var repCurrency=A(r,"MonedaDR");
                    var equivalence=N(r,"EquivalenciaDR");
                    // The factor is the payment rate divided by EquivalenciaDR. For example, a
                    // payment in MXN (fx 1) with EquivalenciaDR 0.05 gives 20 per
                    // document-currency unit. A missing or zero equivalence, or a null fx, gives
                    // null.
                    var drFx=equivalence is > 0 && fx!=null ? fx/equivalence : null;
                    // A link requires an I-type PPD invoice with the same issuer RFC, receiver RFC
                    // and currency as the REP.
                    var linked=invoice!=null && invoice.Type=="I" && invoice.PaymentMethod=="PPD" && invoice.IssuerRfc==doc.Document.IssuerRfc && invoice.ReceiverRfc==doc.Document.ReceiverRfc && invoice.Currency==repCurrency;
                    // Evidence is chosen in priority order: no link, then a duplicate REP or
                    // invoice, then an incomplete conversion, then the normal case.
                    var evidence=!linked?"Factura PPD original faltante o vínculo RFC/método/moneda incompatible.":relatedGroup!.Length>1||group.Length>1?"UUID duplicado/conflictivo; conciliar.":drFx is null?"Conversión REP incompleta: TipoCambioP/EquivalenciaDR.":"REP DR documental; confirmar pago real, vigencia y procedencia.";
                    var transfers=r.Descendants().Where(e=>e.Name==P+"TrasladoDR" && A(e,"ImpuestoDR")=="002").ToArray();
                    for(int ti=0;ti<transfers.Length;ti++)
                    {
                        // Withholding is summed over all IVA RetencionDR of the related document.
                        // It is assigned only when there is a single transfer, and is null
                        // otherwise.
                        var x=transfers[ti]; var withholdingTotal=r.Descendants(P+"RetencionDR").Where(n=>A(n,"ImpuestoDR")=="002").Sum(n=>N(n,"ImporteDR")??0);
                        rows.Add(new(doc.Document.Uuid+":"+pi+":"+di+":"+ti,doc.Document.Uuid,inv,invoiceEntry==null?Hash(doc):Hash(doc,invoiceEntry),invoice?.IssuerRfc??doc.Document.IssuerRfc,invoice?.IssuerName??doc.Document.IssuerName,paid,"REP DR",repCurrency,N(x,"BaseDR")*drFx,A(x,"TipoFactorDR")=="Exento"?0:N(x,"ImporteDR")*drFx,transfers.Length==1?withholdingTotal*drFx:null,N(x,"TasaOCuotaDR"),A(x,"TipoFactorDR"),"",evidence));
                    }
                    // A related document without IVA transfers still gets a row, so the payment is
                    // not silently lost.
                    if(transfers.Length==0) rows.Add(new(doc.Document.Uuid+":"+pi+":"+di+":N",doc.Document.Uuid,inv,invoiceEntry==null?Hash(doc):Hash(doc,invoiceEntry),invoice?.IssuerRfc??doc.Document.IssuerRfc,invoice?.IssuerName??doc.Document.IssuerName,paid,"REP sin IVA DR",repCurrency,null,null,null,null,"","","REP sin desglose IVA DR: no equivale a tasa cero; capturar/conciliar soporte."));
                }
            }
        }
        var repInvoices=rows.Where(r=>r.Origin.StartsWith("REP",StringComparison.Ordinal)).Select(r=>r.InvoiceUuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A PPD invoice with at least one REP row in the period loses its placeholder, even if the
        // REP covers only part of it.
        rows.RemoveAll(r=>r.Key.EndsWith(":PPD",StringComparison.Ordinal) && repInvoices.Contains(r.InvoiceUuid));
        foreach(var group in docs.Values.Where(g=>g[0].Document.Type=="E" && g[0].Document.Direction(profile)=="Recibido" && profile.Contains(g[0].Document.IssuedAt)))
        {
            var doc=group[0]; var d=doc.Document;
            // Only the first relation is used. Without one, the lookup key is "" and the note is
            // treated as unrelated.
            var relation=d.Relations.Select(r=>r.Uuid).FirstOrDefault()??"";
            docs.TryGetValue(relation,out var creditNoteRelatedGroup); var relatedEntry=creditNoteRelatedGroup?.FirstOrDefault(); var related=relatedEntry?.Document;
            // The related document must be an I-type invoice with the same issuer RFC and receiver
            // RFC as the note.
            var evidence=related!=null&&related.Type=="I"&&related.IssuerRfc==d.IssuerRfc&&related.ReceiverRfc==d.ReceiverRfc?"Nota relacionada; confirmar devolución/descuento, periodo y tratamiento.":"Nota sin factura original relacionada compatible; conciliar individualmente.";
            var fx=Fx(d.Currency,d.ExchangeRate);
            var iva=d.Taxes.Where(t=>t.Level=="Concepto" && t.Kind=="Traslado" && t.Tax=="002").ToArray();
            for(int i=0;i<iva.Length;i++)
            {
                var t=iva[i];
                rows.Add(new(d.Uuid+":E:"+i,d.Uuid,relation,relatedEntry==null?Hash(doc):Hash(doc,relatedEntry),d.IssuerRfc,d.IssuerName,d.IssuedAt,"Nota de crédito",d.Currency,t.Base*fx,t.Factor=="Exento"?0:t.Amount*fx,null,t.Rate,t.Factor,"",evidence));
            }
            if(iva.Length==0) rows.Add(new(d.Uuid+":E:N",d.Uuid,relation,relatedEntry==null?Hash(doc):Hash(doc,relatedEntry),d.IssuerRfc,d.IssuerName,d.IssuedAt,"Nota de crédito",d.Currency,null,null,null,null,"","",evidence+" Sin desglose de IVA; revisar."));
        }
        // REP rows check their invoice and other rows check their own source. Rows whose key is
        // missing or has several versions are left without OriginalCfdi.
        return rows.Select(r=>{
            var key=r.Origin.StartsWith("REP",StringComparison.Ordinal)?r.InvoiceUuid:r.SourceUuid;
            if(!docs.TryGetValue(key,out var versions) || versions.Length!=1) return r;
            var source=versions[0].Document;
            // For REP rows, the source must also have the profile's RFC as receiver and match the
            // row's supplier and currency.
            var compatible=r.Origin.StartsWith("REP",StringComparison.Ordinal)
                ?source.Type=="I" && source.PaymentMethod=="PPD" && source.IssuerRfc==r.SupplierRfc && source.ReceiverRfc==profile.Rfc && source.Currency==r.Currency
                :r.Origin.StartsWith("Nota de ",StringComparison.Ordinal)?source.Type=="E":source.Type=="I";
            // Sorting uses supplier, then paid date (null dates, such as PPD placeholders, come
            // first), then ordinal key, which keeps the output order deterministic.
            return compatible ? r with{OriginalCfdi=Original(source)} : r;
        }).OrderBy(r=>r.SupplierName).ThenBy(r=>r.PaidDate).ThenBy(r=>r.Key,StringComparer.Ordinal).ToArray();
    }
}
