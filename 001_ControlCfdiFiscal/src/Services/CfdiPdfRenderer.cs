/*
 * Renders a stamped CFDI 4.0 XML as a Letter-size PDF with MigraDoc and returns the bytes plus a
 * flag that marks a limited informative reading. Render copies the variant's XML and compares its
 * SHA-256 with the stored hash. It then reloads the XML with DTDs prohibited and requires key
 * attributes on the voucher, issuer, recipient and the one TimbreFiscalDigital stamp before any
 * page is built. Chain rebuilds the stamp's original chain, which is printed in the certification
 * section. Nested local helpers add headings and wrapped attribute paragraphs to one shared
 * section in document order, and the finished PDF is refused above 250 pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using ControlCfdiFiscal.Core;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using QRCoder;

namespace ControlCfdiFiscal.Services;

internal static class CfdiPdfRenderer
{
    internal const string TemplateVersion = "CFDI-PDF-1";
    private static readonly XNamespace C = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace T = "http://www.sat.gob.mx/TimbreFiscalDigital";
    /// <summary>
    /// Children of Complemento whose full name is in this set are not counted as unknown; any other
    /// complement makes the render limited and has its local name listed in the warning.
    /// </summary>
    private static readonly HashSet<XName> SupportedComplements = new()
    {
        T + "TimbreFiscalDigital",
        XName.Get("Pagos", "http://www.sat.gob.mx/Pagos20"),
        XName.Get("Nomina", "http://www.sat.gob.mx/nomina12"),
        XName.Get("ImpuestosLocales", "http://www.sat.gob.mx/implocal")
    };

    /// <summary>
    /// Joins Version, UUID, FechaTimbrado, RfcProvCertif, the optional Leyenda, SelloCFD and
    /// NoCertificadoSAT with "|" and wraps the result in "||", for example
    /// "||1.1|uuid|fecha|rfc|sello|cert||". A missing or blank required attribute throws
    /// FormatException through Required.
    /// </summary>
    internal static string Chain(XElement stamp)
    {
        // Splits on space, tab, CR and LF and drops empty entries, so "  a \n b " becomes "a b":
        // runs of whitespace collapse to one space and the ends are trimmed.
        string N(string name) => string.Join(" ", Required(stamp, name).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        var parts = new List<string> { N("Version"), N("UUID"), N("FechaTimbrado"), N("RfcProvCertif") };
        // A Leyenda that is present but blank adds an empty field, which gives two adjacent pipes
        // in the chain.
        if (stamp.Attribute("Leyenda") is not null) parts.Add(string.Join(" ", ((string)stamp.Attribute("Leyenda")!)!.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
        parts.Add(N("SelloCFD")); parts.Add(N("NoCertificadoSAT"));
        return "||" + string.Join("|", parts) + "||";
    }

    /// <summary>
    /// Returns the raw attribute value without trimming. Null, empty or whitespace-only values
    /// throw FormatException, naming the element's local name and the attribute.
    /// </summary>
    private static string Required(XElement node, string name)
    {
        var value = (string?)node.Attribute(name);
        if (string.IsNullOrWhiteSpace(value)) throw new FormatException("Falta " + node.Name.LocalName + "/" + name + "; no se genera una representación incompleta.");
        return value;
    }

    internal static (byte[] Pdf, bool Limited) Render(DocumentaryVariant variant, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var xml = variant.CopyXml();
        // The parse result supplies Uuid, Type, TypeLabel and Findings. It is read before the hash
        // comparison on the next line.
        var document = new CfdiReader().Read(xml);
        // Convert.ToHexString yields upper-case hex and the comparison is ordinal, so the stored
        // Sha256 must be upper-case to match.
        if (Convert.ToHexString(SHA256.HashData(xml)) != variant.Sha256) throw new InvalidDataException("XML alterado.");
        using var xmlStream = new MemoryStream(xml, false);
        // The second load exposes the raw XElement tree and caps the document size with
        // CfdiReader.MaxFileBytes.
        using var xmlReader = XmlReader.Create(xmlStream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = CfdiReader.MaxFileBytes });
        var root = XDocument.Load(xmlReader).Root!;
        var issuer = root.Element(C + "Emisor")!;
        var recipient = root.Element(C + "Receptor")!;
        foreach (var a in new[] { "NoCertificado", "Sello", "Certificado", "LugarExpedicion", "Exportacion" }) Required(root, a);
        foreach (var a in new[] { "Rfc", "Nombre", "RegimenFiscal" }) Required(issuer, a);
        foreach (var a in new[] { "Rfc", "Nombre", "DomicilioFiscalReceptor", "RegimenFiscalReceptor", "UsoCFDI" }) Required(recipient, a);
        // Single throws if no stamp, or more than one stamp, is found across all Complemento
        // elements.
        var stamp = root.Elements(C + "Complemento").Elements(T + "TimbreFiscalDigital").Single();
        if (Required(stamp, "Version") != "1.1") throw new FormatException("Sólo timbre 1.1 admitido para PDF.");
        Required(stamp, "SelloSAT"); string chain = Chain(stamp);
        // Ordinal, untrimmed comparison: the stamp must carry exactly the voucher's Sello.
        if (Required(stamp, "SelloCFD") != Required(root, "Sello")) throw new FormatException("El sello del timbre no coincide con el comprobante.");

        // Reject oversized documents before any rendering starts.
        var renderedNodes = root.DescendantsAndSelf().Where(n => !n.AncestorsAndSelf(C + "Addenda").Any()).ToArray();
        // Addenda subtrees are excluded from the count. The limits are 6000 elements, 20000
        // attributes, no single value over 20000 characters, and at most 200000 characters of
        // element names, attribute names and values combined.
        if (renderedNodes.Length > 6000 || renderedNodes.Sum(n => n.Attributes().Count()) > 20000 || renderedNodes.SelectMany(n => n.Attributes()).Any(a => a.Value.Length > 20_000) || renderedNodes.Sum(n => n.Name.LocalName.Length + n.Attributes().Sum(a => a.Name.LocalName.Length + a.Value.Length)) > 200_000)
            throw new FormatException("El XML supera el límite de detalle del PDF; se conserva el original.");

        var unknownComplements = root.Elements(C + "Complemento").Elements().Where(n => !SupportedComplements.Contains(n.Name)).Select(n => n.Name.LocalName).Distinct().ToArray();
        // Only the first Nomina element has its Version checked.
        var nomina = root.Elements(C + "Complemento").Elements(XName.Get("Nomina", "http://www.sat.gob.mx/nomina12")).FirstOrDefault();
        if (nomina is not null && Required(nomina, "Version") != "1.2")
            throw new FormatException("Sólo nómina 1.2 admitida para PDF.");

        // The render is limited when there is any unknown complement, when Type is "T", or when
        // any finding blocks review. Such a render still produces a full PDF, with a warning
        // paragraph.
        bool limited = unknownComplements.Length > 0 || document.Type == "T" || document.Findings.Any(f => f.BlocksReview);

        var pdf = new Document();
        pdf.Info.Title = "CFDI " + document.Uuid;
        pdf.Info.Author = "Importador CFDI";
        pdf.Info.Subject = "CFDI-PDF-1; XML SHA256 " + variant.Sha256;
        var normal = pdf.Styles["Normal"]!; normal.Font.Name = "Arial"; normal.Font.Size = 9; normal.ParagraphFormat.SpaceAfter = 4;
        var heading = pdf.Styles["Heading1"]!; heading.Font.Size = 13; heading.Font.Color = Colors.DarkBlue; heading.ParagraphFormat.SpaceBefore = 12; heading.ParagraphFormat.SpaceAfter = 6; heading.ParagraphFormat.KeepWithNext = true;
        var section = pdf.AddSection();
        section.PageSetup.PageFormat = PageFormat.Letter;
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.7); section.PageSetup.RightMargin = Unit.FromCentimeter(1.7);
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.6); section.PageSetup.BottomMargin = Unit.FromCentimeter(1.7);
        section.Headers.Primary.AddParagraph("CFDI 4.0 | " + document.Uuid).Format.Font.Size = 7;
        // The page and page-count fields are filled in at render time, giving "Página X de Y".
        var footer = section.Footers.Primary.AddParagraph("Generado desde XML. Estado SAT: no consultado por esta conversión. | Página "); footer.AddPageField(); footer.AddText(" de "); footer.AddNumPagesField(); footer.Format.Font.Size = 7;
        void H(string text) => section.AddParagraph(text, "Heading1");
        void WrappedParagraph(string text)
        {
            // MigraDoc cannot reliably split long unbreakable technical tokens across table cells or paragraphs.
            // Insert deterministic soft line breaks; the original string remains available in the exact XML.
            var sb = new StringBuilder();
            // Counts consecutive non-whitespace characters since the last whitespace or inserted
            // break.
            int run = 0;
            foreach (var ch in text)
            {
                if (char.IsWhiteSpace(ch)) run = 0;
                else if (++run > 65) { sb.Append('\n'); run = 1; }
                sb.Append(ch);
            }
            section.AddParagraph(sb.ToString());
        }
        void Pairs(XElement node)
        {
            // Only unqualified attributes are shown, so namespaced ones such as xsi attributes are
            // dropped, and Certificado is skipped. Attributes are grouped three per paragraph:
            // seven attributes give paragraphs of 3, 3 and 1.
            foreach (var chunk in node.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None && a.Name.LocalName != "Certificado").ToArray().Chunk(3))
                WrappedParagraph(string.Join("  |  ", chunk.Select(a => a.Name.LocalName + ": " + a.Value)));
        }

        H(document.TypeLabel + " | " + (limited ? "LECTURA INFORMATIVA LIMITADA" : "Representación del CFDI"));
        if (limited)
        {
            WrappedParagraph("LECTURA LIMITADA: existen avisos bloqueantes, traslado o complementos no interpretados: " + string.Join(", ", unknownComplements) + ". Revisa el XML y los avisos; no usar como representación completa ni para acreditar traslado de mercancías.");
        }
        else
        {
            WrappedParagraph("Este documento es una representación impresa de un CFDI");
        }
        WrappedParagraph("No certifica autenticidad, vigencia, pago ni deducibilidad. Conserva el XML original.");
        H("Emisor"); Pairs(issuer);
        H("Receptor"); Pairs(recipient);
        // Sello is left out here because it is printed in full in the certification section, and
        // Certificado is never printed.
        H("Datos del comprobante"); foreach (var group in root.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None && a.Name.LocalName is not ("Sello" or "Certificado")).Chunk(3)) WrappedParagraph(string.Join("  |  ", group.Select(a => a.Name.LocalName + ": " + a.Value)));
        H("Conceptos");
        int conceptIndex = 0;
        foreach (var concept in root.Elements(C + "Conceptos").Elements(C + "Concepto"))
        {
            token.ThrowIfCancellationRequested();
            H("Concepto " + (++conceptIndex));
            Pairs(concept);
            // Nested elements are flattened in document order: a line with the element's local
            // name, then its attribute paragraphs, with no indentation.
            foreach (var node in concept.Descendants()) { WrappedParagraph(node.Name.LocalName); Pairs(node); }
        }
        // Any top-level voucher child not already rendered and not Addenda gets its own heading
        // and full attribute dump.
        foreach (var node in root.Elements().Where(n => n.Name != C + "Emisor" && n.Name != C + "Receptor" && n.Name != C + "Conceptos" && n.Name != C + "Complemento" && n.Name != C + "Addenda"))
        {
            H(node.Name.LocalName); Pairs(node);
            foreach (var child in node.Descendants()) { WrappedParagraph(child.Name.LocalName); Pairs(child); }
        }
        // Every complement except the stamp is dumped, including unknown ones, which get the
        // fallback label.
        foreach (var complement in root.Elements(C + "Complemento").Elements().Where(n => n.Name != T + "TimbreFiscalDigital"))
        {
            string label = complement.Name.LocalName switch
            {
                "Pagos" => "Complemento de pagos 2.0 - detalle íntegro de atributos",
                "Nomina" => "Nómina 1.2 - percepciones, deducciones y detalle",
                "ImpuestosLocales" => "Impuestos locales",
                _ => "Complemento no interpretado: " + complement.Name.LocalName
            };
            H(label);
            WrappedParagraph("Espacio de nombres: " + complement.Name.NamespaceName);
            Pairs(complement);
            foreach (var child in complement.Descendants())
            {
                token.ThrowIfCancellationRequested();
                // Prints the path relative to the complement. For a grandchild B under child A,
                // AncestorsAndSelf gives B, A, complement, and so on; TakeWhile stops at the
                // complement and Reverse yields "A / B".
                WrappedParagraph(string.Join(" / ", child.AncestorsAndSelf().TakeWhile(n => n != complement).Reverse().Select(n => n.Name.LocalName)));
                Pairs(child);
                // Text content is printed only for leaf elements, so mixed text inside parent
                // elements is not shown.
                if (!child.HasElements && !string.IsNullOrWhiteSpace(child.Value)) WrappedParagraph(child.Value);
            }
        }
        H("Importes del XML (sin redondear a enteros)");
        WrappedParagraph("Subtotal: " + Required(root, "SubTotal") + " | Descuento: " + ((string?)root.Attribute("Descuento") ?? "No registrado"));
        WrappedParagraph("Total: " + Required(root, "Total") + " | Moneda: " + Required(root, "Moneda"));
        if (document.Type == "P") WrappedParagraph("El total del CFDI de pago no es el monto cobrado: consulta Monto y Totales del complemento. No sumes pagos y documentos relacionados entre sí.");

        H("Certificación y consulta"); Pairs(stamp);
        WrappedParagraph("Sello digital del emisor: " + Required(root, "Sello"));
        WrappedParagraph("Cadena original del complemento de certificación digital del SAT: " + chain);
        // The QR encodes the verification URI derived from the same XML bytes.
        var query = SatQueryExpression.FromXml(xml).VerificationUri.AbsoluteUri;
        using var qr = QRCodeGenerator.GenerateQrCode(query, QRCodeGenerator.ECCLevel.M, false);
        using var png = new PngByteQRCode(qr);
        var imageBytes = png.GetGraphic(5);
        // ImageSourceImpl is a static shared across renders, and ??= keeps any implementation
        // already assigned.
        ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
        // Naming the image after the hash of its PNG bytes gives identical QR images the same
        // name.
        var image = section.AddImage(ImageSource.FromBinary("qr-" + Convert.ToHexString(SHA256.HashData(imageBytes)) + ".png", () => imageBytes)); image.Width = Unit.FromCentimeter(3.5); image.Height = Unit.FromCentimeter(3.5);
        WrappedParagraph("QR para consultar el comprobante en el SAT. Escanearlo envía sus datos de consulta al SAT; generar este PDF no realiza esa consulta.");
        if (root.Element(C + "Addenda") is not null) WrappedParagraph("Addenda comercial presente; no incluida en esta representación. Consúltala en el XML.");
        if (document.Findings.Count > 0)
        {
            H("Avisos del lector");
            foreach (var f in document.Findings) WrappedParagraph(f.Code + ": " + f.Message);
        }
        WrappedParagraph("XML SHA-256: " + variant.Sha256 + " | Plantilla: CFDI-PDF-1");
        token.ThrowIfCancellationRequested();
        var renderer = new PdfDocumentRenderer(true) { Document = pdf };
        renderer.RenderDocument();
        // The page limit can only be checked after full layout, so an oversized document costs a
        // complete render before it is rejected.
        if (renderer.PdfDocument.PageCount > 250) throw new FormatException("El PDF excede 250 páginas; no se publica.");
        using var output = new MemoryStream();
        renderer.PdfDocument.Save(output, false);
        token.ThrowIfCancellationRequested();
        // The limited flag is returned so callers can tell a partial reading from a full
        // representation.
        return (output.ToArray(), limited);
    }
}
