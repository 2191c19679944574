namespace ControlCfdiFiscal.Core;

using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

public static class DocumentaryTaxBreakdown
{
    static readonly XNamespace Cfdi="http://www.sat.gob.mx/cfd/4";
    static readonly XNamespace Pagos="http://www.sat.gob.mx/Pagos20";
    static readonly XNamespace Local="http://www.sat.gob.mx/implocal";
 /// <summary>
 /// Resolves a related source invoice once per UUID through the cache; the tuple holds the
 /// document, or null with the blocking reason.
 /// </summary>
 static (string,string?)Origins(ILookup<string,ImportedDocument?>index,Dictionary<string,(ImportedDocument?,string)>cache,string uuid,string currency)
 {if(!cache.TryGetValue(uuid,out var origin)){var matches=index[uuid].Take(2).ToArray();origin=matches.Length==0?(null,"Falta factura de origen; uso automático bloqueado"):matches.Length>1?(null,"UUID de origen duplicado; uso automático bloqueado"):(matches[0],"");
 // The stored bytes must hash to the recorded fingerprint before the stored reading is trusted;
 // hex case is ignored.
 if(origin.Item1 is not null&&(origin.Item1.OriginalXml is null||!Same(Convert.ToHexString(SHA256.HashData(origin.Item1.OriginalXml)),origin.Item1.Sha256))){origin=(null,"Huella del origen no coincide; uso automático bloqueado");}
 else if(origin.Item1 is not null){try{if(JsonSerializer.Serialize(new CfdiReader().Read(origin.Item1.OriginalXml))!=JsonSerializer.Serialize(origin.Item1.Document))origin=(null,"Lectura del origen obsoleta; uso automático bloqueado");}
     catch(Exception e)when(e is System.Xml.XmlException or FormatException or OverflowException){origin=(null,"XML de origen no legible; uso automático bloqueado");}}
 cache.Add(uuid,origin);}
 // Type, currency and exclusion checks run after the cache, since the currency differs per call
 // while the UUID result is shared.
 if(origin.Item1 is null)return(origin.Item2,null);var value=origin.Item1;return value.Document.Type!="I"?("Origen no es factura de ingreso; uso automático bloqueado",value.Sha256):value.Document.Currency!=currency?("MonedaDR distinta de la factura; uso automático bloqueado",value.Sha256):(value.Review==ReviewState.Excluido?"Origen excluido; uso automático bloqueado":"Origen localizado por UUID/huella; conciliación y revisión fiscal siguen pendientes",value.Sha256);}
 /// <summary>
 /// A repeated node throws rather than picking one, so an ambiguous breakdown is never shown
 /// partially.
 /// </summary>
 static XElement? Optional(XElement? parent,XName name){var items=parent?.Elements(name).Take(2).ToArray()??[];if(items.Length>1)throw new ArgumentException("Nodo duplicado: no se presenta un desglose parcial o ambiguo.");return items.SingleOrDefault();}
 static string Literal(XElement element,string name)=>element.Attribute(name)?.Value??"";
 static IReadOnlyList<ObservedXmlField>Fields(XElement element,params string[] names)=>Array.AsReadOnly(names.Select(name=>new ObservedXmlField(name,element.Attribute(name)?.Value)).ToArray());
 /// <summary>
 /// The suffix selects the payment variant of the element names, as in TrasladosP and ImpuestoP.
 /// </summary>
 static IReadOnlyList<ObservedTaxDetail>Taxes(XElement? node,XNamespace ns,string suffix,string path)
 {var details=new List<ObservedTaxDetail>();
  foreach(var (container,element,kind) in new[]{("Traslados","Traslado","Traslado"),("Retenciones","Retencion","Retención")})
  {var endpoint=Optional(node,ns+container+suffix);var index=0;
   foreach(var item in endpoint?.Elements(ns+element+suffix)??[])
   {index++;details.Add(new(path+$"/{container}{suffix}/{element}{suffix}[{index}]",kind,Fields(item,"Impuesto"+suffix,"TipoFactor"+suffix,"Base"+suffix,"TasaOCuota"+suffix,"Importe"+suffix)));}}
  return details.AsReadOnly();}
 static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
