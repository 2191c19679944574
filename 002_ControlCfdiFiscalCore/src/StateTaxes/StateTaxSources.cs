using System.Globalization;
using System.Xml.Linq;
namespace ControlCfdiFiscal.Core.StateTaxes;
public static class StateTaxSources
{
 static readonly XNamespace N="http://www.sat.gob.mx/nomina12";
 /// <summary>
 /// A missing node or attribute yields an empty string, so callers never receive null.
 /// </summary>
 static string A(XElement? node,string key)=>(string?)node?.Attribute(key)??"";
 /// <summary>
 /// Only a leading sign and a decimal point are allowed, so "1234.50" parses but "1,234.50" gives
 /// null.
 /// </summary>
 static decimal? D(XElement? node,string key)=>decimal.TryParse(A(node,key),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)?v:null;
 static DateTime? Date(XElement? node,string key)=>DateTime.TryParse(A(node,key),CultureInfo.InvariantCulture,DateTimeStyles.None,out var v)?v:null;
 /// <summary>
 /// Substring match ignoring case, except that "ISH" must be the whole name.
 /// </summary>
 static bool IsLodgingName(string name){var n=name.ToUpperInvariant();return n.Contains("HOSPED")||n.Contains("ALOJAMIENTO")||n=="ISH";}
 /// <summary>
 /// Builds a row key such as "ABC|N-P|2" from the upper-cased UUID, the row kind and the 1-based
 /// position.
 /// </summary>
 static string Id(string uuid,string kind,int row)=>$"{uuid.ToUpperInvariant()}|{kind}|{row.ToString(CultureInfo.InvariantCulture)}";
 public static IReadOnlyList<StateTaxSource> Read(Dossier dossier,int month)
 {
  if(month<1||month>12)throw new ArgumentException("Mes estatal inválido.");
  var profile=dossier.Profile;var rows=new List<StateTaxSource>();
  // UUIDs of invoices paid in the month by payment documents the profile issued, matched ignoring
  // case.
  var repMonth=dossier.Documents
   .Where(e=>e.Document.Type=="P"&&e.Document.IssuerRfc==profile.Rfc)
   .SelectMany(e=>e.Document.Payments.Where(p=>p.Date.Year==profile.Year&&p.Date.Month==month))
   .Select(p=>p.InvoiceUuid)
   .ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Keeps the first document of each UUID group, so duplicate imports create no duplicate rows.
  foreach(var imported in dossier.Documents.GroupBy(x=>x.Document.Uuid,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()))
  {
   var d=imported.Document;var direction=d.Direction(profile);
   if((direction!="Emitido"&&direction!="Recibido")) continue;
   if(d.Type=="N"&&direction=="Emitido")
   {
    var nominas=Precarga601Extraction.Xml(imported).Root!.Descendants(N+"Nomina").ToArray();var nomina=nominas.FirstOrDefault();
    var paidAt=Date(nomina,"FechaPago");
    // A missing or unparsable FechaPago makes the comparison fail, so that payroll document is
    // skipped.
    if(paidAt?.Year!=profile.Year||paidAt?.Month!=month) continue;
    var territory=A(nomina?.Element(N+"Receptor"),"ClaveEntFed");
    var warning=$"FechaPago XML; {(territory.Length>0?$"ClaveEntFed {territory} es sólo indicio territorial. ":"")}Revisar erogación, naturaleza, territorio y sustituciones.";
    // With several payroll complements, one placeholder row replaces any breakdown.
    if(nominas.Length>1){rows.Add(new(Id(d.Uuid,"N-SIN-DESGLOSE",1),d.Uuid,StateTaxKind.Isn,"Sin desglose","Nómina con más de un complemento",paidAt,direction,d.Currency,null,null,null,null,null,"","Revisar e integrar manualmente; no se desglosa.",true));continue;}
    var perceptions=nomina?.Element(N+"Percepciones")?.Elements(N+"Percepcion").ToArray()??[];
    for(var i=0;i<perceptions.Length;i++)
    {
     var p=perceptions[i];
     var taxed=D(p,"ImporteGravado");var exempt=D(p,"ImporteExento");
     // The total is filled only when both amounts parse, for example 1000 taxed plus 200 exempt
     // gives 1200.
     rows.Add(new(Id(d.Uuid,"N-P",i+1),d.Uuid,StateTaxKind.Isn,A(p,"TipoPercepcion"),A(p,"Concepto"),paidAt,direction,d.Currency,taxed is{} g&&exempt is{} e?g+e:null,taxed,exempt,null,null,"",warning,true));
    }
    var otherPayments=nomina?.Element(N+"OtrosPagos")?.Elements(N+"OtroPago").ToArray()??[];
    for(var i=0;i<otherPayments.Length;i++)
    {
     var p=otherPayments[i];
     rows.Add(new(Id(d.Uuid,"N-O",i+1),d.Uuid,StateTaxKind.Isn,A(p,"TipoOtroPago"),A(p,"Concepto"),paidAt,direction,d.Currency,D(p,"Importe"),null,null,null,null,"",$"OtrosPagos: su naturaleza y entrega al trabajador requieren revisión; {warning}",true));
    }
    // An empty complement still yields one flagged row, so the document is not silently lost.
    if(perceptions.Length==0&&otherPayments.Length==0)
     rows.Add(new(Id(d.Uuid,"N-SIN-DESGLOSE",1),d.Uuid,StateTaxKind.Isn,"Sin desglose","Nómina sin partidas de percepciones",paidAt,direction,d.Currency,null,null,null,null,null,"","No sumar encabezados y partidas; XML incompleto para precarga ISN.",true));
    continue;
   }
   if(d.Type is not("I"or"E")) continue;
   var lines=d.Taxes.Where(t=>t.Level=="Complemento local"&&t.Kind=="Traslado"&&IsLodgingName(t.Tax)).ToArray();
   var sameMonth=d.IssuedAt.Year==profile.Year&&d.IssuedAt.Month==month;
   // Received documents count only with lodging lines and an issue date in the month.
   if(direction=="Recibido"&&(lines.Length==0||!sameMonth)) continue;
   // Issued documents need an issue date in the month or a payment in that month.
   if(direction=="Emitido"&&!sameMonth&&!repMonth.Contains(d.Uuid)) continue;
   var taxes=string.Join(", ",lines.Select(t=>t.Tax).Distinct());
   // One line without an amount nulls the sum, for example 15 plus null gives null.
   decimal? amount=lines.Length>0&&lines.All(t=>t.Amount!=null)?lines.Sum(t=>t.Amount):null;
   // A rate is reported only when every line shares one rate.
   var rates=lines.Select(t=>t.Rate).Distinct().ToArray();
   var concept=string.Join("; ",d.Concepts.Select(c=>c.Description).Where(x=>x.Length>0).Take(3));
   var note=direction=="Recibido"?"Impuesto local de gasto recibido: sólo documental; no es ISH propio a enterar.":d.Type=="E"?"Nota/ajuste: no restar sin hecho, periodo y restitución del impuesto verificados.":"Factura emitida: importe facturado no acredita cobro ni actividad de hospedaje.";
   if(repMonth.Contains(d.Uuid)) note+=" REP del periodo vinculado; conciliar partidas/cobro.";
   if(d.Currency!="MXN") note+=" Moneda extranjera: conversión estatal pendiente.";
   // The base is Subtotal minus Discount in MXN only, for example 1000 minus 100 gives 900.
   rows.Add(new(Id(d.Uuid,d.Type=="E"?"ISH-E":"ISH-I",1),d.Uuid,StateTaxKind.Ish,d.Type=="E"?"Nota de crédito emitida":"Ingreso emitido",concept,d.IssuedAt,direction,d.Currency,d.Currency=="MXN"?d.Subtotal-d.Discount:null,null,null,amount,rates.Length==1?rates[0]:null,taxes,note,true));
  }
  // Sorting by kind, date, UUID and key gives a stable output order.
  return rows.OrderBy(x=>x.Kind).ThenBy(x=>x.Date).ThenBy(x=>x.Uuid,StringComparer.OrdinalIgnoreCase).ThenBy(x=>x.Key,StringComparer.OrdinalIgnoreCase).ToArray();
 }
}
