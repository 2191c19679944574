/*
 * Parses the service's SOAP reply to a download-status check into a SatDownloadVerification, and
 * rejects anything outside a narrow shape. The bytes are read twice. A streaming pass only checks
 * nesting depth, and a second pass loads an XDocument and walks Envelope, Body, response and
 * result with exact single-child checks. Fields are limited in length. Package identifiers are
 * limited in characters, uniqueness and count. XML parse errors become a FormatException, so
 * callers deal with one exception type.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

public static class SatDownloadVerificationReader
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576; it caps both the byte length and, through
    /// MaxCharactersInDocument, the parsed character count.
    /// </summary>
    public const int MaxBytes = 1 << 20;

    public static SatDownloadVerification Read(byte[] bytes)
    {
        if (bytes is null || bytes.Length is 0 or > MaxBytes) throw new FormatException("Verificación vacía o excesiva.");
        try
        {
            // DTDs are refused and no resolver is set, so no external entity is fetched; the
            // character cap mirrors the byte cap.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes };
            // The first pass builds no tree and throws once depth exceeds 16 (the root is depth
            // 0), so deep nesting is refused before XDocument.Load holds it in memory.
            using (var guard = XmlReader.Create(new MemoryStream(bytes, false), settings)) while (guard.Read()) if (guard.Depth > 16) throw new FormatException("Verificación demasiado anidada.");
            using var stream = new MemoryStream(bytes, false); using var reader = XmlReader.Create(stream, settings);
            var root = XDocument.Load(reader).Root;
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/"; XNamespace sat = "http://DescargaMasivaTerceros.sat.gob.mx"; XNamespace xs = "http://www.w3.org/2001/XMLSchema-instance";
            if (root?.Name != soap + "Envelope") throw new FormatException("Verificación SOAP no compatible.");
            // Exactly one element in the body means a SOAP Fault or an extra sibling beside the
            // response is refused.
            var body = One(root, soap + "Body"); if (body.Elements().Count() != 1) throw new FormatException("Verificación ambigua.");
            var response = One(body, sat + "VerificaSolicitudDescargaResponse"); if (response.Elements().Count() != 1) throw new FormatException("Verificación ambigua.");
            var result = One(response, sat + "VerificaSolicitudDescargaResult");
            // xsi:nil treats "true" and "1" as true; either one means no result was sent.
            if (string.Equals((string?)result.Attribute(xs + "nil"), "true", StringComparison.Ordinal) || string.Equals((string?)result.Attribute(xs + "nil"), "1", StringComparison.Ordinal)) throw new FormatException("Verificación sin resultado.");
            // Data comes only from attributes and IdsPaquetes children, so non-whitespace text
            // directly inside the result is refused.
            if (result.Nodes().OfType<XText>().Any(x => !string.IsNullOrWhiteSpace(x.Value))) throw new FormatException("Contenido de verificación no admitido.");
            static string Attr(string name, int max, XElement result, bool required = true)
            {
                // Length is checked even for optional fields; a required field that is missing,
                // empty or whitespace fails, and a missing optional one returns null.
                var v = (string?)result.Attribute(name); if (v?.Length > max || required && string.IsNullOrWhiteSpace(v)) throw new FormatException("Campo de verificación ausente o excesivo.");
                return v!;
            }
            // Only a leading sign is allowed: "5" and "-3" parse, " 5", "1,000" and "5.0" fail,
            // and values beyond int range make TryParse return false.
            static int Number(string name, XElement result) { if (!int.TryParse(Attr(name, 16, result), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v)) throw new FormatException("Número de verificación no compatible."); return v; }
            // A negative status is accepted; only the CFDI count must be zero or more.
            var status = Number("EstadoSolicitud", result); var cfdis = Number("NumeroCFDIs", result); if (cfdis < 0) throw new FormatException("Cantidad de CFDI no utilizable.");
            var list = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
            // Each child must be a plain IdsPaquetes element whose only attributes are namespace
            // declarations. Its text must be 1–128 ASCII letters, digits, '_' or '-', and must not
            // repeat under ordinal comparison. The count is checked before adding, so the 1001st
            // identifier fails.
            foreach (var item in result.Elements()) { if (item.Name != sat + "IdsPaquetes" || item.HasElements || item.Attributes().Any(a => !a.IsNamespaceDeclaration)) throw new FormatException("Identificador de paquete no compatible."); var v = item.Value; if (v.Length is 0 or > 128 || v.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-') || !seen.Add(v) || list.Count >= 1000) throw new FormatException("Lista de paquetes no utilizable."); list.Add(v); }
            // Mensaje may be null; CodEstatus and CodigoEstadoSolicitud must be non-blank.
            return new SatDownloadVerification(Attr("CodEstatus", 64, result), status, Attr("CodigoEstadoSolicitud", 64, result), cfdis, Attr("Mensaje", 2048, result, false), list.ToArray());
        }
        catch (XmlException) { throw new FormatException("XML de verificación no admitido."); }
    }

    /// <summary>
    /// Take(2) stops at a second match, which is enough to tell none, one or duplicate apart.
    /// </summary>
    internal static XElement One(XElement parent, XName name) { var values = parent.Elements(name).Take(2).ToArray(); if (values.Length != 1) throw new FormatException("Verificación incompleta o duplicada."); return values[0]; }
}
