/*
 * Projects the payment complement of an imported CFDI into literal, path-addressed observations.
 * Build first confirms that the stored bytes still match their SHA-256 and that a fresh CfdiReader
 * read serializes the same as the saved document. It then reparses the XML with restricted
 * settings and hands the root to ReadVerified. ReadVerified reads Pagos 1.0 if present and
 * otherwise Pagos 2.0, numbering payments, related documents and taxes by document order.
 * Attribute text is kept as-is, and the typed values come from ObservedPaymentValue. Oversized
 * complements throw rather than return a partial snapshot.
 */
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// The typed properties come from single named fields. They are null when the field is absent or
/// its literal does not match the expected format.
/// </summary>
public sealed record ObservedPayment(
    string RepUuid, string XmlSha256, int PaymentNumber, string Path,
    IReadOnlyList<ObservedXmlField> Fields, IReadOnlyList<ObservedTaxDetail> Taxes,
    IReadOnlyList<ObservedPaymentApplication> Applications) {
    public ObservedPaymentValue Field(string name) => DocumentaryPaymentProjection.Field(Fields, name);
    public DateTime? PaymentDate => Field("FechaPago").DateValue;
    public string? PaymentForm => Field("FormaDePagoP").Literal;
    public string? Currency => Field("MonedaP").Literal;
    public decimal? Amount => Field("Monto").DecimalValue;
    public decimal? ExchangeRate => Field("TipoCambioP").DecimalValue;
}
public sealed record DocumentaryPaymentSnapshot(
    string Uuid, string XmlSha256, string? Version, bool HasTotals,
    IReadOnlyList<ObservedXmlField> Totals, IReadOnlyList<ObservedPayment> Payments) {
    /// <summary>
    /// The snapshot is descriptive only. Both flags are constant false whatever was read.
    /// </summary>
    public bool ReadyForTaxCalculation => false;
    public bool PaymentVerified => false;
}

public static class DocumentaryPaymentProjection {
    static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4";
    static readonly XNamespace P = "http://www.sat.gob.mx/Pagos20";
    /// <summary>
    /// SingleOrDefault throws if the name appears twice. A missing name yields a value with a null
    /// Literal.
    /// </summary>
    public static ObservedPaymentValue Field(IReadOnlyList<ObservedXmlField> fields, string name) => new(fields.SingleOrDefault(f => f.Name == name)?.Literal);
    public static DocumentaryPaymentSnapshot Build(ImportedDocument entry) {
        ArgumentNullException.ThrowIfNull(entry);
        // The hex hash is compared case-insensitively, and empty or oversized content is rejected
        // before hashing.
        if (entry.OriginalXml is null || entry.OriginalXml.Length == 0 || entry.OriginalXml.Length > CfdiReader.MaxFileBytes ||
            !string.Equals(Convert.ToHexString(SHA256.HashData(entry.OriginalXml)), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("La huella del XML no coincide; no se proyectan pagos.");
        var expected = new CfdiReader().Read(entry.OriginalXml);
        // Equality is judged on the JSON form of both readings, so any difference in a serialized
        // property rejects the entry.
        if (System.Text.Json.JsonSerializer.Serialize(expected) != System.Text.Json.JsonSerializer.Serialize(entry.Document))
            throw new ArgumentException("La lectura guardada difiere del XML. Reabre el expediente antes de proyectar pagos.");
        using var stream = new MemoryStream(entry.OriginalXml, writable:false);
        // DTDs are prohibited, external resolution is disabled, document size is capped and
        // comments are ignored.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=CfdiReader.MaxFileBytes,IgnoreComments=true});
        return ReadVerified(Cfdi33View.For40Projection(XDocument.Load(reader).Root!), expected.Uuid, entry.Sha256);
    }
    internal static DocumentaryPaymentSnapshot ReadVerified(XElement root, string uuid, string hash) {
        // Pagos 1.0 takes precedence. If a Complemento holds both versions, only 1.0 is read. A
        // duplicated Complemento or Pagos throws through One.
        var pagos10 = One(One(root, C + "Complemento"), Cfdi33View.Pagos10 + "Pagos");
        if (pagos10 is not null)
            return ReadVersion10(pagos10, uuid, hash);
        var pagos = One(One(root, C + "Complemento"), P + "Pagos");
        var totals = One(pagos, P + "Totales");
        var payments = new List<ObservedPayment>();
        int applicationsSeen = 0, taxesSeen = 0;
        // Without a Pagos node the result has no payments, a null Version and HasTotals false.
        foreach (var p in pagos?.Elements(P + "Pago") ?? []) {
            int paymentNumber = payments.Count + 1;
            // Numbers are 1-based, so the third related document of the second payment gets the
            // path pago20:Pagos/Pago[2]/DoctoRelacionado[3].
            string paymentPath = $"pago20:Pagos/Pago[{paymentNumber}]";
            var apps = new List<ObservedPaymentApplication>();
            var paymentTaxes = Taxes(One(p, P + "ImpuestosP"), "P", paymentPath + "/ImpuestosP");
            taxesSeen += paymentTaxes.Count;
            foreach (var d in p.Elements(P + "DoctoRelacionado")) {
                int appNumber = apps.Count + 1;
                string appPath = paymentPath + $"/DoctoRelacionado[{appNumber}]";
                var appTaxes = Taxes(One(d, P + "ImpuestosDR"), "DR", appPath + "/ImpuestosDR");
                taxesSeen += appTaxes.Count;
                apps.Add(new ObservedPaymentApplication(uuid, hash, paymentNumber, appNumber, appPath, Fields(d), appTaxes));
                applicationsSeen++;
                // The limit is checked per application and again per payment. For example, payment
                // 3 bringing applications to 9,998 gives 10,001 and throws.
                if (applicationsSeen + paymentNumber > 10_000 || taxesSeen > 50_000) throw TooLarge();
            }
            payments.Add(new ObservedPayment(uuid, hash, paymentNumber, paymentPath, Fields(p), paymentTaxes, apps.AsReadOnly()));
            if (applicationsSeen + paymentNumber > 10_000 || taxesSeen > 50_000) throw TooLarge();
        }
        return new DocumentaryPaymentSnapshot(uuid, hash, pagos?.Attribute("Version")?.Value, totals is not null, Fields(totals), payments.AsReadOnly());
    }
    /// <summary>
    /// Version 1.0 keeps taxes only at payment level, under possibly repeated Impuestos wrappers
    /// that are numbered in the path. Its applications carry no taxes, and there are no totals.
    /// </summary>
    static DocumentaryPaymentSnapshot ReadVersion10(XElement pagos, string uuid, string hash) {
        var ns = Cfdi33View.Pagos10; var payments = new List<ObservedPayment>(); int applications = 0, taxes = 0;
        foreach (var p in pagos.Elements(ns + "Pago")) {
            int number = payments.Count + 1; var path = $"pago10:Pagos/Pago[{number}]"; var paymentTaxes = new List<ObservedTaxDetail>(); int taxWrapper = 0;
            foreach (var wrapper in p.Elements(ns + "Impuestos")) { taxWrapper++;
                foreach (var (side, leaf, label) in new[]{("Traslados","Traslado","Traslado"),("Retenciones","Retencion","Retención")}) { int i=0;
                    foreach (var tax in wrapper.Elements(ns + side).Elements(ns + leaf)) { i++;
                        // Unsuffixed 1.0 attributes are stored under "P"-suffixed names, so they
                        // line up with the 2.0 payment-level field names.
                        paymentTaxes.Add(new(path+$"/Impuestos[{taxWrapper}]/{side}/{leaf}[{i}]",label,Array.AsReadOnly(new[]{"Impuesto","TipoFactor","Base","TasaOCuota","Importe"}.Select(n=>new ObservedXmlField(n+"P",tax.Attribute(n)?.Value)).ToArray())));
                    }
                }
            }
            taxes += paymentTaxes.Count; var apps = new List<ObservedPaymentApplication>();
            foreach (var d in p.Elements(ns + "DoctoRelacionado")) { int appNumber = apps.Count + 1;
                apps.Add(new(uuid,hash,number,appNumber,path+$"/DoctoRelacionado[{appNumber}]",Fields(d),Array.AsReadOnly(Array.Empty<ObservedTaxDetail>())));
                applications++; if (applications + number > 10_000 || taxes > 50_000) throw TooLarge(); }
            payments.Add(new(uuid,hash,number,path,Fields(p),paymentTaxes.AsReadOnly(),apps.AsReadOnly()));
            if (applications + number > 10_000 || taxes > 50_000) throw TooLarge();
        }
        return new(uuid,hash,pagos.Attribute("Version")?.Value,false,Fields(null),payments.AsReadOnly());
    }
    static ArgumentException TooLarge() => new("Proyección de pagos demasiado extensa; no se devuelve un resultado parcial.");

    /// <summary>
    /// Taking two children is enough to detect a duplicate without scanning further. A null parent
    /// yields null.
    /// </summary>
    static XElement? One(XElement? parent, XName name) {
        var children = parent?.Elements(name).Take(2).ToArray() ?? [];
        if (children.Length > 1) throw new ArgumentException("Nodo de pagos duplicado; no se proyecta información ambigua.");
        return children.SingleOrDefault();
    }
    /// <summary>
    /// Only attributes without a namespace are kept, and namespace declarations are excluded. A
    /// null element gives an empty list.
    /// </summary>
    static IReadOnlyList<ObservedXmlField> Fields(XElement? element) => Array.AsReadOnly((element?.Attributes().Where(a=>!a.IsNamespaceDeclaration&&a.Name.NamespaceName.Length==0).Select(a=>new ObservedXmlField(a.Name.LocalName,a.Value)) ?? []).ToArray());
    /// <summary>
    /// The suffix is appended to wrapper, leaf and attribute names, so "DR" reads
    /// TrasladosDR/TrasladoDR and ImporteDR. A duplicated wrapper throws through One.
    /// </summary>
    static IReadOnlyList<ObservedTaxDetail> Taxes(XElement? node, string suffix, string path) {
        var result=new List<ObservedTaxDetail>();
        foreach(var (side,tax,label) in new[]{("Traslados","Traslado","Traslado"),("Retenciones","Retencion","Retención")}) {
            var wrapper=One(node,P+side+suffix); int i=0;
            foreach(var t in wrapper?.Elements(P+tax+suffix) ?? []) { i++;
                result.Add(new(path+$"/{side}{suffix}/{tax}{suffix}[{i}]",label,Array.AsReadOnly(new[]{"Impuesto","TipoFactor","Base","TasaOCuota","Importe"}.Select(n=>new ObservedXmlField(n+suffix,t.Attribute(n+suffix)?.Value)).ToArray())));
            }
        }
        return result.AsReadOnly();
    }
}
