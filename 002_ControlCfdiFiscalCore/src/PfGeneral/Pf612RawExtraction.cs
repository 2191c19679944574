/*
 * Rereads each dossier document's original XML and sorts it into a working paper with invoiced tax
 * legs, payment-complement rows and their related-document tax legs, and payroll rows. Each
 * document held back from aggregation is recorded as an issue. Documents whose direction is "RFC
 * ajeno" are skipped silently. Those in UUID conflict, self-issued, or outside the accepted
 * regimes go into Excluded. After the loop, tax legs for repeated installments and for invoices in
 * Excluded have their MXN amounts cleared, so only the paper's row order depends on document
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
namespace ControlCfdiFiscal.Core.PfGeneral;

internal static class Pf612RawExtraction
{
    static readonly XNamespace C="http://www.sat.gob.mx/cfd/4", P="http://www.sat.gob.mx/Pagos20", N="http://www.sat.gob.mx/nomina12";
    /// <summary>
    /// An absent element or attribute, or text with thousands separators or an exponent, yields
    /// null. For example, "1,000.00" gives null.
    /// </summary>
    static decimal? Num(XElement e,string a)=>decimal.TryParse((string?)e?.Attribute(a),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var x)?x:null;
    static string Txt(XElement e,string a)=>(string?)e?.Attribute(a)??"";
    /// <summary>
    /// A missing attribute becomes "", which fails to parse and yields null.
    /// </summary>
    static DateTime? Date(XElement e,string a)=>DateTime.TryParse(Txt(e,a),CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d:null;
    /// <summary>
    /// The regime set defaults to {"612"}. The context validation runs before any XML is read.
    /// </summary>
    public static Pm601Paper Build(Dossier dossier,IReadOnlySet<string>? acceptedRegimes=null){
        new Pf612ModuleContext(dossier.Profile,dossier.Profile.Kind==TaxpayerKind.PersonaFisica?Pf612Flavor.PersonaFisica:Pf612Flavor.PersonaMoral).Validate();
        acceptedRegimes ??=new HashSet<string>{"612"};
        var paper=new Pm601Paper{Dossier=dossier};
        var byUuid=dossier.Documents.ToDictionary(d=>d.Document.Uuid,StringComparer.OrdinalIgnoreCase);
        // Each issue row is [document UUID, file name, message] for the current entry.
        foreach(var entry in dossier.Documents){void Issue(string msg){paper.Issues.Add([entry.Document.Uuid,entry.FileName,msg]);}
            var d=entry.Document;if(d.Direction(dossier.Profile)=="RFC ajeno")continue;
            using var ms=new MemoryStream(entry.OriginalXml);
            // DTDs are prohibited and no resolver is set, so no external entities load. Document
            // size is capped at CfdiReader.MaxFileBytes characters.
            using var reader=XmlReader.Create(ms,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=CfdiReader.MaxFileBytes});
            var x=XDocument.Load(reader).Root!;
            var dir=d.Direction(dossier.Profile);
            if(entry.Findings.Any(f=>f.Code=="UUID_CONFLICTO")){Issue("Conflicto UUID: excluido de agregados; primer original conservado.");paper.Excluded.Add(d.Uuid);continue;}
            if(dir=="Emitido y recibido"){Issue("RFC emisor y receptor iguales; excluido de agregados hasta revisión.");paper.Excluded.Add(d.Uuid);continue;}
            var party=x.Element(C+(dir=="Emitido"?"Emisor":"Receptor"));
            // An issuer is checked by RegimenFiscal and a receiver by RegimenFiscalReceptor. A
            // missing attribute gives "", which is never in the default set.
            if(!acceptedRegimes.Contains(Txt(party,dir=="Emitido"?"RegimenFiscal":"RegimenFiscalReceptor"))){Issue("El régimen del contribuyente en este XML no es 612 o falta; excluido de agregados hasta confirmar.");paper.Excluded.Add(d.Uuid);continue;}
            // A non-MXN document with no positive exchange rate gets a null rate, so its MXN base
            // and amount become null through nullable multiplication.
            var rate=d.Currency=="MXN"?1m:(d.ExchangeRate is{}r && r>0?d.ExchangeRate:null);
            if(d.Type is "I" or "E" && dossier.Profile.Contains(d.IssuedAt)){
                // Only concept-level taxes are taken. For example, a base of 100 at a rate of 17.5
                // becomes 1750 MXN.
                foreach(var t in d.Taxes.Where(t=>t.Level=="Concepto"))paper.Taxes.Add(new("Facturado (no sumar a cobrado)",d.Uuid,"",dir,d.IssuedAt,d.Currency,t.Kind,t.Tax,t.Factor,t.Rate,t.Base*rate,t.Amount*rate,"Documental; no acredita pago ni deducibilidad",""));
                if(d.Type=="E")Issue("Nota de crédito separada; no disminuye automáticamente ingresos ni IVA. Revisar relaciones y aplicación fiscal.");
            }
            if(d.Type=="P")foreach(var (pago,i) in x.Descendants(P+"Pago").Select((node,i)=>(node,i))){
                var dp=Date(pago,"FechaPago");if(dp is null||!dossier.Profile.Contains(dp.Value))continue;
                // A payment currency other than MXN needs a positive TipoCambioP, otherwise pr is
                // null.
                var pr=Txt(pago,"MonedaP")=="MXN"?1m:(Num(pago,"TipoCambioP") is{}pr2&&pr2>0?Num(pago,"TipoCambioP"):null);
                foreach(var dr in pago.Elements(P+"DoctoRelacionado")){
                    // The first failing test sets the status. The tests run in order: the invoice
                    // is absent, then type, RFCs or currency do not match, then the invoice has a
                    // UUID conflict.
                    var uuid=Txt(dr,"IdDocumento").ToUpperInvariant();byUuid.TryGetValue(uuid,out var found);string issue=found is null?"Factura ausente; cargar XML incluso de ejercicios anteriores":found.Document.Type!="I"||found.Document.IssuerRfc!=d.IssuerRfc||found.Document.ReceiverRfc!=d.ReceiverRfc||found.Document.Currency!=Txt(dr,"MonedaDR")?"Relación incompatible (tipo/RFC/moneda)":found.Findings.Any(f=>f.Code=="UUID_CONFLICTO")?"Factura con conflicto UUID":"Vinculado documentalmente; vigencia no confirmada";
                    var eq=Num(dr,"EquivalenciaDR");var paid=Num(dr,"ImpPagado");var prev=Num(dr,"ImpSaldoAnt");var rem=Num(dr,"ImpSaldoInsoluto");
                    // Null comparisons are false, so any missing amount blocks linking. For
                    // example, prev 1000, paid 400 and rem 600 link.
                    var linked=found is not null&&issue.StartsWith("Vinculado")&&eq>0&&pr>0&&paid>0&&prev==paid+rem&&rem>=0;
                    if(!linked)issue+="; no agregado a IVA: revisar saldos/equivalencia/cambio";
                    if(!linked)Issue($"Pago {i+1}, {uuid}: {issue}; revisar saldos, equivalencia y tipo de cambio.");
                    // The MXN paid is paid/eq*pr. For example, 100 USD with eq 0.05 and pr 1 gives
                    // 2000.
                    paper.Payments.Add(new(d.Uuid,i+1,dp.Value,uuid,dir,Txt(pago,"MonedaP"),pr,Txt(dr,"MonedaDR"),eq,Txt(dr,"NumParcialidad"),prev,paid,rem,eq>0?paid/eq*pr:null,issue));
                    // DoctoRelacionado tax structure follows the SAT Pagos20 complement.
                    foreach(var tax in dr.Descendants().Where(t=>t.Name==P+"TrasladoDR"||t.Name==P+"RetencionDR"))
                        paper.Taxes.Add(new("REP DR (flujo documentado)",d.Uuid,uuid,dir,dp.Value,Txt(dr,"MonedaDR"),tax.Name.LocalName=="TrasladoDR"?"Traslado":"Retencion",Txt(tax,"ImpuestoDR"),Txt(tax,"TipoFactorDR"),Num(tax,"TasaOCuotaDR"),linked?Num(tax,"BaseDR")/eq*pr:null,linked?Num(tax,"ImporteDR")/eq*pr:null,linked?"Potencial; revisar acreditamiento y pago efectivo":"No agregado; vínculo/datos pendientes",""));
                }
            }
            // Payroll is read only from issued N documents.
            if(d.Type=="N" && dir=="Emitido"){
                foreach(var nomina in x.Descendants(N+"Nomina")){
                    var paymentDate=Date(nomina,"FechaPago");
                    if(paymentDate is null){Issue("Nómina sin FechaPago; excluida del periodo.");continue;}
                    if(!dossier.Profile.Contains(paymentDate.Value))continue;
                    var per=nomina.Element(N+"Percepciones");
                    // Only deductions of type 002 are kept. With no Deducciones element, ded is
                    // null.
                    var ded=nomina.Element(N+"Deducciones")?.Elements(N+"Deduccion").Where(e=>Txt(e,"TipoDeduccion")=="002").ToArray();
                    // A null deduction total means a deduction Importe failed to parse. An empty
                    // 002 list sums to 0.
                    paper.Payroll.Add(new(d.Uuid,d.ReceiverRfc,d.ReceiverName,Txt(nomina.Element(N+"Receptor"),"NumEmpleado"),paymentDate,Num(per,"TotalGravado"),Num(per,"TotalExento"),ded is null?null:ded.Any(e=>Num(e,"Importe")is null)?null:ded.Sum(e=>Num(e,"Importe"))));
                }
            }
        }
        // Repeated numbered installments can represent duplicates. Do not add
        // any tax legs from that installment until the taxpayer resolves the pair.
        foreach(var doc in paper.Payments.GroupBy(p=>(p.InvoiceUuid,p.Installment)).Where(g=>g.Count()>1))
        {
            // The issue row has an empty file name.
            paper.Issues.Add([doc.First().InvoiceUuid,"","Parcialidad repetida: todos sus impuestos REP excluidos del agregado hasta revisión."]);
            // Legs are matched by payment UUID and invoice UUID. Invoiced legs carry "" as
            // InvoiceUuid and stay untouched.
            for(int i=0;i<paper.Taxes.Count;i++)if(doc.Any(p=>p.Uuid==paper.Taxes[i].Uuid&&p.InvoiceUuid==paper.Taxes[i].InvoiceUuid))paper.Taxes[i]=paper.Taxes[i] with{BaseMxn=null,AmountMxn=null,Status="Parcialidad repetida; revisar"};
        }
        // This catches REP legs whose related invoice was itself excluded.
        for(int i=0;i<paper.Taxes.Count;i++)if(paper.Excluded.Contains(paper.Taxes[i].InvoiceUuid))paper.Taxes[i]=paper.Taxes[i] with{BaseMxn=null,AmountMxn=null,Status="Factura excluida: régimen o conflicto pendiente"};
        return paper;
    }
}
