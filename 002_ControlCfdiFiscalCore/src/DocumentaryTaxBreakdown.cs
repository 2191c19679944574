/*
 * Builds a read-only breakdown of one imported CFDI by turning its stored XML into an ordered list
 * of blocks: header, each concept, declared federal totals, relations, the local-tax complement,
 * each payment with its related documents, and payment totals. Each block carries literal
 * attribute values and tax rows. Build first requires exactly one document for the UUID and checks
 * its stored bytes against the recorded SHA-256, then parses with DTDs prohibited and walks the
 * projected tree. Optional and Taxes throw on a duplicated single node, so no partial breakdown is
 * returned. Origins resolves each payment's related invoice through a per-call cache and reports
 * its state as text.
 */
namespace ControlCfdiFiscal.Core;

using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

public static class DocumentaryTaxBreakdown
{
    static readonly XNamespace Cfdi="http://www.sat.gob.mx/cfd/4";
    static readonly XNamespace Pagos="http://www.sat.gob.mx/Pagos20";
    static readonly XNamespace Local="http://www.sat.gob.mx/implocal";
 /// <summary>
 /// Desglose documental de un XML del expediente, un bloque por nivel y con los literales del XML.
 /// Sólo se lee el XML guardado cuya huella coincide; no calcula, no suma niveles ni asigna.
 /// </summary>
 public static DocumentaryTaxSnapshot Build(Dossier dossier,string uuid)
 {ArgumentNullException.ThrowIfNull(dossier);var index=dossier.Documents.ToLookup(x=>x.Document.Uuid,x=>(ImportedDocument?)x,StringComparer.OrdinalIgnoreCase);
  // Take(2) is enough to tell none, one and duplicates apart; any count other than one stops the
  // breakdown instead of picking a document.
  var matches=index[uuid??""].Take(2).ToArray();if(matches.Length!=1)throw new ArgumentException("UUID ausente o duplicado en el expediente; no se presenta desglose.");var entry=matches[0]!;
  // The same fingerprint rule as for origins: the stored bytes must hash to the recorded SHA-256.
  if(entry.OriginalXml is not {Length:>0}||!Same(Convert.ToHexString(SHA256.HashData(entry.OriginalXml)),entry.Sha256))throw new ArgumentException("XML guardado ausente o con huella distinta; no se presenta desglose.");
  // With DTDs prohibited and no resolver, the reader cannot expand declared entities or fetch
  // external resources; comments are skipped and never become nodes.
  XElement root;var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,IgnoreComments=true};
  // The Comprobante name check runs on the element returned by For40Projection, not on the raw
  // root.
  using(var reader=XmlReader.Create(new MemoryStream(entry.OriginalXml,false),settings))root=Cfdi33View.For40Projection(XDocument.Load(reader).Root??throw new ArgumentException("XML sin raíz."));
  if(root.Name!=Cfdi+"Comprobante")throw new ArgumentException("Formato no admitido para el desglose documental.");
  // The cache lives for this call only, so an origin UUID cited by several related-document
  // entries is hashed and re-read once.
  var currency=Literal(root,"Moneda");var blocks=new List<DocumentaryBreakdownBlock>();var cache=new Dictionary<string,(ImportedDocument?,string)>(StringComparer.OrdinalIgnoreCase);
  var taxes=Optional(root,Cfdi+"Impuestos");
  // The four null! arguments fill the slots that related-document blocks set to invoice UUID,
  // installment, origin state and origin hash; every other block leaves them null.
  blocks.Add(new("Comprobante","/Comprobante",currency,null,null,null!,null!,null!,null!,Fields(root,"Version","Serie","Folio","Fecha","TipoDeComprobante","Moneda","TipoCambio","SubTotal","Descuento","Total","MetodoPago","FormaPago","Exportacion"),Taxes(taxes,Cfdi,"","/Comprobante/Impuestos")));
  // Concepts are numbered from 1 in document order to form the positional Path; a missing
  // Conceptos gives no concept blocks, while two Conceptos nodes throw.
  var number=0;foreach(var concept in Optional(root,Cfdi+"Conceptos")?.Elements(Cfdi+"Concepto")??[])
  {var path=$"/Comprobante/Conceptos/Concepto[{++number}]";blocks.Add(new("Concepto",path,currency,number,null,null!,null!,null!,null!,Fields(concept,"ClaveProdServ","Cantidad","ClaveUnidad","Descripcion","ValorUnitario","Importe","Descuento","ObjetoImp"),Taxes(Optional(concept,Cfdi+"Impuestos"),Cfdi,"",path+"/Impuestos")));}
  // Its tax rows are already listed under the Comprobante block, so this block carries only the
  // two declared totals and an empty tax list.
  if(taxes is not null)blocks.Add(new("Totales federales declarados","/Comprobante/Impuestos",currency,null,null,null!,null!,null!,null!,Fields(taxes,"TotalImpuestosTrasladados","TotalImpuestosRetenidos"),[]));
  // Both counters start at 1: the second relation inside the first group becomes
  // CfdiRelacionados[1]/CfdiRelacionado[2], and each block repeats its group's TipoRelacion beside
  // that relation's UUID.
  var group=0;foreach(var relations in root.Elements(Cfdi+"CfdiRelacionados")){group++;var related=0;foreach(var relation in relations.Elements(Cfdi+"CfdiRelacionado"))
   blocks.Add(new("Relación CFDI",$"/Comprobante/CfdiRelacionados[{group}]/CfdiRelacionado[{++related}]",currency,null,null,null!,null!,null!,null!,Array.AsReadOnly([..Fields(relations,"TipoRelacion"),..Fields(relation,"UUID")]),[]));}
  // Optional returns null for a null parent, so without Complemento both complement sections are
  // skipped.
  var complement=Optional(root,Cfdi+"Complemento");
  if(Optional(complement,Local+"ImpuestosLocales") is {} local)
  {var details=new List<ObservedTaxDetail>();
   // Retentions are listed before transfers, each numbered separately from 1, and only the name,
   // rate and amount literals are read.
   foreach(var (element,kind,names) in new[]{("RetencionesLocales","Retención local",new[]{"ImpLocRetenido","TasadeRetencion","Importe"}),("TrasladosLocales","Traslado local",new[]{"ImpLocTrasladado","TasadeTraslado","Importe"})})
   {var i=0;foreach(var item in local.Elements(Local+element))details.Add(new($"/Comprobante/Complemento/ImpuestosLocales/{element}[{++i}]",kind,Fields(item,names)));}
   blocks.Add(new("Complemento local","/Comprobante/Complemento/ImpuestosLocales",currency,null,null,null!,null!,null!,null!,Fields(local,"version","TotaldeRetenciones","TotaldeTraslados"),details.AsReadOnly()));}
  if(Optional(complement,Pagos+"Pagos") is {} payments)
  {var paymentNumber=0;
   foreach(var payment in payments.Elements(Pagos+"Pago"))
   {var path=$"/Comprobante/Complemento/Pagos/Pago[{++paymentNumber}]";
    // A payment block uses its own MonedaP as currency and reads tax rows with suffix P, so Taxes
    // looks for TrasladosP/TrasladoP with ImpuestoP, BaseP and so on.
    blocks.Add(new("Pago REP (P)",path,Literal(payment,"MonedaP"),null,paymentNumber,null!,null!,null!,null!,Fields(payment,"FechaPago","FormaDePagoP","MonedaP","TipoCambioP","Monto"),Taxes(Optional(payment,Pagos+"ImpuestosP"),Pagos,"P",path+"/ImpuestosP")));
    var related=0;foreach(var document in payment.Elements(Pagos+"DoctoRelacionado"))
    {var documentPath=path+$"/DoctoRelacionado[{++related}]";var id=Literal(document,"IdDocumento");var documentCurrency=Literal(document,"MonedaDR");var (state,sha)=Origins(index,cache,id,documentCurrency);
     blocks.Add(new("Documento REP (DR)",documentPath,documentCurrency,null,paymentNumber,id,document.Attribute("NumParcialidad")?.Value!,state,sha!,Fields(document,"IdDocumento","Serie","Folio","MonedaDR","EquivalenciaDR","NumParcialidad","ImpSaldoAnt","ImpPagado","ImpSaldoInsoluto","ObjetoImpDR"),Taxes(Optional(document,Pagos+"ImpuestosDR"),Pagos,"DR",documentPath+"/ImpuestosDR")));}}
   // The payment totals block is always labelled MXN, whatever MonedaP the payments declare.
   if(Optional(payments,Pagos+"Totales") is {} totals)blocks.Add(new("Totales REP declarados","/Comprobante/Complemento/Pagos/Totales","MXN",null,null,null!,null!,null!,null!,Fields(totals,"TotalRetencionesIVA","TotalRetencionesISR","TotalRetencionesIEPS","TotalTrasladosBaseIVA16","TotalTrasladosImpuestoIVA16","TotalTrasladosBaseIVA8","TotalTrasladosImpuestoIVA8","TotalTrasladosBaseIVA0","TotalTrasladosImpuestoIVA0","TotalTrasladosBaseIVAExento","MontoTotalPagos"),[]));}
  return new(entry.Document.Uuid,entry.Sha256,entry.Document.Type,dossier.Profile.Period,entry.Document.Direction(dossier.Profile),entry.Review,blocks.AsReadOnly(),entry.Findings.ToArray().AsReadOnly());}
 /// <summary>
 /// Count, fingerprint and re-read results are cached per UUID, failures included; the type,
 /// currency and review checks run on every call because MonedaDR can differ between entries.
 /// </summary>
 static (string,string?)Origins(ILookup<string,ImportedDocument?>index,Dictionary<string,(ImportedDocument?,string)>cache,string uuid,string currency)
 {if(!cache.TryGetValue(uuid,out var origin)){var matches=index[uuid].Take(2).ToArray();origin=matches.Length==0?(null,"Falta factura de origen; uso automático bloqueado"):matches.Length>1?(null,"UUID de origen duplicado; uso automático bloqueado"):(matches[0],"");
 if(origin.Item1 is not null&&(origin.Item1.OriginalXml is null||!Same(Convert.ToHexString(SHA256.HashData(origin.Item1.OriginalXml)),origin.Item1.Sha256))){origin=(null,"Huella del origen no coincide; uso automático bloqueado");}
 else if(origin.Item1 is not null){try{if(JsonSerializer.Serialize(new CfdiReader().Read(origin.Item1.OriginalXml))!=JsonSerializer.Serialize(origin.Item1.Document))origin=(null,"Lectura del origen obsoleta; uso automático bloqueado");}
     catch(Exception e)when(e is System.Xml.XmlException or FormatException or OverflowException){origin=(null,"XML de origen no legible; uso automático bloqueado");}}
 cache.Add(uuid,origin);}
 if(origin.Item1 is null)return(origin.Item2,null);var value=origin.Item1;return value.Document.Type!="I"?("Origen no es factura de ingreso; uso automático bloqueado",value.Sha256):value.Document.Currency!=currency?("MonedaDR distinta de la factura; uso automático bloqueado",value.Sha256):(value.Review==ReviewState.Excluido?"Origen excluido; uso automático bloqueado":"Origen localizado por UUID/huella; conciliación y revisión fiscal siguen pendientes",value.Sha256);}
 /// <summary>
 /// Returns the single child or null; a null parent gives null, and two matching children throw.
 /// </summary>
 static XElement? Optional(XElement? parent,XName name){var items=parent?.Elements(name).Take(2).ToArray()??[];if(items.Length>1)throw new ArgumentException("Nodo duplicado: no se presenta un desglose parcial o ambiguo.");return items.SingleOrDefault();}
 static string Literal(XElement element,string name)=>element.Attribute(name)?.Value??"";
 /// <summary>
 /// Fields keep the requested order, and a missing attribute becomes a null literal, which stays
 /// distinct from an empty attribute.
 /// </summary>
 static IReadOnlyList<ObservedXmlField>Fields(XElement element,params string[] names)=>Array.AsReadOnly(names.Select(name=>new ObservedXmlField(name,element.Attribute(name)?.Value)).ToArray());
 static IReadOnlyList<ObservedTaxDetail>Taxes(XElement? node,XNamespace ns,string suffix,string path)
 {var details=new List<ObservedTaxDetail>();
  // Transfers come before retentions. With suffix DR, rows are read from
  // ImpuestosDR/TrasladosDR/TrasladoDR[n] using ImpuestoDR, TipoFactorDR, BaseDR, TasaOCuotaDR and
  // ImporteDR.
  foreach(var (container,element,kind) in new[]{("Traslados","Traslado","Traslado"),("Retenciones","Retencion","Retención")})
  {var wrapper=Optional(node,ns+container+suffix);var index=0;
   foreach(var item in wrapper?.Elements(ns+element+suffix)??[])
   {index++;details.Add(new(path+$"/{container}{suffix}/{element}{suffix}[{index}]",kind,Fields(item,"Impuesto"+suffix,"TipoFactor"+suffix,"Base"+suffix,"TasaOCuota"+suffix,"Importe"+suffix)));}}
  return details.AsReadOnly();}
 /// <summary>
 /// The hash comparison ignores case because Convert.ToHexString emits uppercase hex and the
 /// recorded value may be stored in either case.
 /// </summary>
 static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
