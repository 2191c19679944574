/*
 * Parses a retention XML under size, depth and DTD limits, requires a Retenciones root, then fills
 * a PlatformRetentionDocument with identity fields, complement totals and one detail per service.
 * Only unreadable XML, a wrong root or a bad UUID throw. Every other problem is added to
 * BlockingIssues or Notices and reading goes on, except that an absent complement ends it early.
 * Root totals, complement totals and detail sums are then cross-checked with a one-cent tolerance.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;
namespace ControlCfdiFiscal.Core.Platforms;
/// <summary>Profile-validated reader/checks for Retenciones2.0 + plataformas1.0.
/// It rejects DTD/ambiguous content and reports, rather than guesses, risky cases.</summary>
public static class PlatformRetentionReader
{
 static readonly XNamespace R="http://www.sat.gob.mx/esquemas/retencionpago/2"; static readonly XNamespace P="http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10"; static readonly XNamespace T="http://www.sat.gob.mx/TimbreFiscalDigital";
 public const string RootNamespace="http://www.sat.gob.mx/esquemas/retencionpago/2";
 /// <summary>
 /// The same stream is read twice. The first reader only walks the nodes to reject nesting deeper
 /// than 64 before any tree is built. The position is then reset so the second reader loads from
 /// the start. Both readers prohibit DTDs, use no resolver and cap the character count. Empty or
 /// over-10 MB input throws before any parsing.
 /// </summary>
 public static XElement Xml(byte[] bytes){if(bytes.Length>10*1024*1024||bytes.Length==0)throw new FormatException("XML vacío/excede10MB.");using var ms=new MemoryStream(bytes);using(var pre=System.Xml.XmlReader.Create(ms,new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=10*1024*1024}))while(pre.Read())if(pre.Depth>64)throw new FormatException("ProfundidadXML>64.");ms.Position=0;using var r=System.Xml.XmlReader.Create(ms,new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=10*1024*1024});return XDocument.Load(r).Root??throw new FormatException("Sin raízXML.");}
 /// <summary>
 /// S gives the attribute text, or an empty string when the element or attribute is absent. N
 /// accepts only a sign and a decimal point in invariant culture, so "1,000.50", an exponent or an
 /// empty value all give null.
 /// </summary>
 static string? S(XElement? e,string a)=>(string?)e?.Attribute(a)??""; static decimal? N(XElement? e,string a)=>decimal.TryParse(S(e,a),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var v)?v:null;
 public static PlatformRetentionDocument Read(string file,byte[] bytes){var x=Xml(bytes); if(x.Name!=R+"Retenciones")throw new FormatException("No es Retenciones2.0."); var doc=new PlatformRetentionDocument{FileName=file,OriginalXml=bytes,Sha256=Convert.ToHexString(SHA256.HashData(bytes)),Uuid=S(x.Element(R+"Complemento")?.Element(T+"TimbreFiscalDigital"),"UUID")!.ToUpperInvariant(),IssuerRfc=S(x.Element(R+"Emisor"),"RfcE")!,ReceiverRfc=S(x.Element(R+"Receptor")?.Element(R+"Nacional"),"RfcR")!,Folio=S(x,"FolioInt")!,Version=S(x,"Version")!,StandardReference="Retenciones2.0/Plataformas1.0; referenciaC/D/E; validación ordinaria propia, no certificaciónXSD/histórica"};
// A missing or unparseable UUID aborts the read, unlike the checks after it, which only record
// issues through Bad.
void Bad(string t)=>doc.BlockingIssues.Add(t); if(!Guid.TryParse(doc.Uuid,out _))throw new FormatException("UUID de retención faltante/inválido.");
if(doc.Version!="2.0"||S(x,"CveRetenc")!="26")Bad("Versión/CveRetenc fuera esquema625 mínimo.");
// Only single-month periods pass, because MesFin must equal MesIni. MesIni 3 becomes the suffix
// "03", giving Period the yyyy-MM shape that each FechaServ is matched against.
var periodo=x.Element(R+"Periodo"); int ejercicio,mi,mf; if(!int.TryParse(S(periodo,"Ejercicio"),out ejercicio)||!int.TryParse(S(periodo,"MesIni"),out mi)||mi<1||mi>12||!int.TryParse(S(periodo,"MesFin"),out mf)||mf!=mi)Bad("Periodo retención no mensual válido.");else doc.Period=$"{ejercicio}-{mi:00}";
var comp=x.Element(R+"Complemento")?.Element(P+"ServiciosPlataformasTecnologicas"); if(comp==null){Bad("Complemento plataformas ausente.");return doc;} if(S(comp,"Version")!="1.0")Bad("Versión complemento distinta1.0."); doc.GrossComplement=N(comp,"MonTotServSIVA"); doc.OutputVat=N(comp,"TotalIVATrasladado"); doc.WithheldIsr=N(comp,"TotalISRRetenido"); doc.WithheldVat=N(comp,"TotalIVARetenido"); doc.PlatformFee=N(comp,"MonTotalporUsoPlataforma"); var tot=x.Element(R+"Totales"); doc.GrossRoot=N(tot,"MontoTotOperacion");
// Index is the zero-based position among DetallesDelServicio. Payment code 09 details are kept but
// must carry no transferred tax or commission, and they are left out of the taxed sums below.
foreach(var (n,i) in (comp.Element(P+"Servicios")?.Elements(P+"DetallesDelServicio")??Array.Empty<XElement>()).Select((e,i)=>(e,i))){var imp=n.Element(P+"ImpuestosTrasladadosdelServicio"); var d=new PlatformRetentionDetail{Index=i,ServiceDate=DateTime.TryParse(S(n,"FechaServ"),CultureInfo.InvariantCulture,DateTimeStyles.None,out var f)?f:null,ServiceType=S(n,"TipoDeServ")!,SubType=S(n,"SubTipServ")!,PaymentCode=S(n,"FormaPagoServ")!,Gross=N(n,"PrecioServSinIVA"),Fee=N(n.Element(P+"ComisionDelServicio"),"Importe"),OriginalValues=n.Attributes().ToDictionary(a=>a.Name.LocalName,a=>a.Value)}; if(d.ServiceDate is not {} fs||fs.ToString("yyyy-MM")!=doc.Period)Bad("FechaServ fuera periodo:detalle"+d.Index); if(d.ServiceType is not "01" and not "02" and not "03" and not "04" and not "05" and not "06")Bad("TipoDeServ no soportado:"+d.ServiceType); if(d.PaymentCode is not ("01" or "02" or "03" or "04" or "05" or "06" or "07" or "08" or "09"))Bad("FormaPagoServ desconocida:"+d.PaymentCode); if(d.PaymentCode=="09"){if(imp!=null||n.Element(P+"ComisionDelServicio")!=null)Bad("Forma09 exige ausencia traslado/comisión.");doc.Notices.Add("Forma09: ingreso adicional con clasificación ISR/IVA separada; no16% automático.");}
// OutputVat is first taken from Importe. An Exento factor then overrides it with zero and puts the
// base in VatExempt, while a rate of 0.16 or 0 sets the matching base.
if(imp!=null){if(S(imp,"Impuesto")!="02")Bad("Impuesto del complemento distinto02IVA: tratamientoIEPS/especial pendiente.");else{var tasa=N(imp,"TasaCuota");var factor=S(imp,"TipoFactor");d.OutputVat=N(imp,"Importe");if(factor=="Exento"){d.VatExempt=N(imp,"Base");d.OutputVat=0;}else if(factor=="Tasa"&&tasa==0.16m)d.VatBase16=N(imp,"Base");else if(factor=="Tasa"&&tasa==0m)d.VatBase0=N(imp,"Base");else Bad("IVA fuera16/0/exento; no inferir por actividad.");}}
if(d.Gross is null||d.Gross<0)Bad("Precio servicio faltante/negativo:"+d.Index); if(d.SubType=="04"&&d.ServiceType=="01")doc.Notices.Add("SubTipServ04 transporte es cancelación de servicio; no CFDI cancelado ni devolución negativa.");
doc.Details.Add(d);}
if(doc.Details.Select(d=>d.ServiceType).Distinct().Count()>1)Bad("TipoDeServ heterogéneo: revisar esquema/periodo.");
// Eq treats a null on either side as a mismatch and allows a difference of at most 0.01. For
// example, 100.00 against 100.01 matches, but against 100.02 it does not.
bool Eq(decimal? a,decimal? b)=>a.HasValue&&b.HasValue&&Math.Abs(a.Value-b.Value)<=.01m; if(x.Element(R+"CfdiRetenRelacionados")!=null)Bad("Relación sustitución: verificar originales/estado externo; no cancelación automática.");
var gravado=doc.Details.Where(d=>d.PaymentCode!="09").ToArray();
// Sum over nullable decimals skips nulls, so a detail with no price does not make the total null.
// That detail was already flagged above.
if(!Eq(doc.GrossRoot,doc.GrossComplement)||!Eq(doc.GrossComplement,gravado.Sum(d=>d.Gross)))Bad("Totales brutos raíz/complemento/detalle no concilian (bonos conservados aparte).");
if(!Eq(doc.OutputVat,gravado.Sum(d=>d.OutputVat)))Bad("IVA trasladado complemento/detalle no concilia.");
var ret=tot?.Elements(R+"ImpRetenidos")?.ToArray()??[];
// For each code, the root sum is null when no ImpRetenidos carries that code or any MontoRet fails
// to parse, and Eq then reports a mismatch.
foreach(var code in new[]{"001","002"}){var items=ret.Where(n=>S(n,"ImpuestoRet")==code).ToArray();var sum=items.Length>0&&items.All(n=>N(n,"MontoRet")is not null)?items.Sum(n=>N(n,"MontoRet")):null;if(!Eq(sum,code=="001"?doc.WithheldIsr:doc.WithheldVat))Bad("Retención raíz/complemento no concilia:"+code);}
if(ret.Any(n=>S(n,"ImpuestoRet") is not ("001" or "002")))Bad("Impuesto retenido fueraISR/IVA.");
// If either complement withholding is null, the sum is null and the check fails.
var rootTotalRet=N(tot,"MontoTotRet");if(!Eq(rootTotalRet,doc.WithheldIsr+doc.WithheldVat))Bad("MontoTotRet no concilia; raíz y complemento no se suman otra vez.");
if(doc.Details.Count==0)Bad("Sin detalles de servicio."); if(!int.TryParse(S(comp,"NumServ"),out var n2)||n2!=gravado.Length)Bad("NumServ no concilia con servicios; bonos conservados aparte.");
var rootGrav=N(tot,"MontoTotGrav");var rootExe=N(tot,"MontoTotExent");if(rootGrav!=null&&rootExe!=null&&!Eq(rootGrav+rootExe,doc.GrossRoot))Bad("Gravado/exento raíz no concilia.");
// This runs only when no detail uses code 09. Each code needs exactly one ImpRetenidos, and its
// BaseRet must equal the gross (ISR) or output VAT (IVA) of taxed details not paid with code 01.
// For example, gross 100 paid 01 and 200 paid 03 expect an ISR base of 200.
if(!doc.Details.Any(d=>d.PaymentCode=="09")){foreach(var code in new[]{"001","002"}){var b=ret.Where(n=>S(n,"ImpuestoRet")==code).ToArray(); var expected=code=="001"?gravado.Where(d=>d.PaymentCode!="01").Sum(d=>d.Gross):gravado.Where(d=>d.PaymentCode!="01").Sum(d=>d.OutputVat); if(b.Length!=1||!Eq(N(b.FirstOrDefault(),"BaseRet"),expected))Bad("BaseRet raíz no concilia (ISR contraprestación no directa / IVA impuesto no directo):"+code);}}
return doc;}
}
