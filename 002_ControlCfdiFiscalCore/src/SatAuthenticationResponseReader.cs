/*
 * Parses a SOAP authentication reply into a SatAuthenticationToken and accepts only one exact
 * shape: an Envelope with one Body that holds only AutenticaResponse, which in turn holds only
 * AutenticaResult with the token text. The bytes are read twice from one MemoryStream: a first
 * XmlReader pass only checks nesting depth, then the stream is rewound and loaded into an
 * XDocument. ReadWindow reads the optional WS-Security timestamp and yields null Created and
 * Expires when the header or timestamp is absent. Rejections are thrown as FormatException with
 * fixed messages, and an XmlException from parsing is rethrown as FormatException.
 */
using System.Buffers;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Reads only the authentication result and its explicit timestamp from a SOAP
/// response. The raw response is never returned, logged, or converted into an operation result.
/// </summary>
public static class SatAuthenticationResponseReader
{
    public const string ServiceNamespace = "http://DescargaMasivaTerceros.gob.mx";

    public static SatAuthenticationToken Read(byte[] bytes)
    {
        // Null, empty and over-65,536-byte inputs are refused before any parsing, and the same
        // figure caps the characters read through MaxCharactersInDocument.
        if (bytes is null || bytes.Length is 0 or > 65_536)
            throw new FormatException("Respuesta de autenticación vacía o excesiva.");

        try
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 65_536
            };
            using var stream = new MemoryStream(bytes, writable: false);
            // This first pass walks every node only to enforce depth. The root is at depth 0, so
            // any node at depth 17 stops parsing. CloseInput keeps its default of false, so
            // disposing this reader leaves the stream open for the second pass.
            using (var precheck = XmlReader.Create(stream, settings))
                while (precheck.Read())
                    if (precheck.Depth > 16)
                        throw new FormatException("Respuesta de autenticación demasiado anidada.");
            // The precheck consumed the stream; without rewinding, the second reader would start
            // at the end and find no root.
            stream.Position = 0;
            using var reader = XmlReader.Create(stream, settings);
            var root = XDocument.Load(reader, LoadOptions.PreserveWhitespace).Root;
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace svc = ServiceNamespace;
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            // A missing root gives null, which also fails this comparison.
            if (root?.Name != soap + "Envelope")
                throw new FormatException("Respuesta de autenticación incompatible.");
            var body = One(root, soap + "Body");
            // Body must hold exactly one child element, so a body with any sibling beside the
            // expected response is refused rather than partly read.
            if (body.Elements().Count() != 1)
                throw new FormatException("Respuesta de autenticación ambigua.");
            var response = One(body, svc + "AutenticaResponse");
            if (response.Elements().Count() != 1)
                throw new FormatException("Respuesta de autenticación incompleta o ambigua.");
            var result = One(response, svc + "AutenticaResult");
            // A result with nested elements, or one marked xsi:nil as "true" or "1", carries no
            // plain token.
            if (result.HasElements || (string?)result.Attribute(xsi + "nil") is "true" or "1")
                throw new FormatException("Respuesta de autenticación sin token utilizable.");
            var token = result.Value;
            // The token must be 1 to 16,384 characters, each printable ASCII from '!' to '~'
            // except the double quote and backslash, so whitespace, control and non-ASCII
            // characters anywhere, including padding, are refused.
            if (token.Length is > 16_384 or 0 ||
                token.Any(c => c < '!' || c > '~' || c is '"' or '\\'))
                throw new FormatException("Respuesta de autenticación sin token utilizable.");
            var window = ReadWindow(root, soap);
            return new SatAuthenticationToken(token, window.Created, window.Expires);
        }
        catch (XmlException)
        {
            // Callers see only FormatException; the XmlException message is not carried over.
            throw new FormatException("XML de autenticación no admitido.");
        }

        static XElement One(XElement parent, XName name)
        {
            // Take(2) is enough to tell zero, one or several matches apart without enumerating
            // every sibling.
            var matches = parent.Elements(name).Take(2).ToArray();
            if (matches.Length != 1)
                throw new FormatException("Respuesta de autenticación incompleta o ambigua.");
            return matches[0];
        }
    }

    /// <summary>
    /// Returns (null, null) when there is no Header or no Timestamp anywhere under it; otherwise
    /// both dates must be present and valid.
    /// </summary>
    private static (DateTimeOffset? Created, DateTimeOffset? Expires) ReadWindow(
        XElement root, XNamespace soap)
    {
        XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        XNamespace utility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        var headers = root.Elements(soap + "Header").Take(2).ToArray();
        if (headers.Length > 1) throw new FormatException("Cabecera de autenticación ambigua.");
        if (headers.Length == 0) return default;
        var security = headers[0].Elements(wsse + "Security").Take(2).ToArray();
        if (security.Length > 1) throw new FormatException("Seguridad de autenticación ambigua.");
        // Timestamps are searched at any depth under the Header, but one that is found must be the
        // only one and a direct child of the single Security element; a timestamp placed elsewhere
        // throws instead of being ignored.
        var timestamps = headers[0].Descendants(utility + "Timestamp").Take(2).ToArray();
        if (timestamps.Length == 0) return default;
        if (timestamps.Length != 1 || security.Length != 1 ||
            !ReferenceEquals(timestamps[0].Parent, security[0]))
            throw new FormatException("Vigencia de autenticación ambigua.");
        var timestamp = timestamps[0];
        var created = Date("Created");
        var expires = Date("Expires");
        // Equal or reversed instants are refused; both were already converted to UTC, so values
        // with different offsets compare correctly.
        if (expires <= created) throw new FormatException("Intervalo de autenticación no admitido.");
        return (created, expires);

        DateTimeOffset Date(string name)
        {
            var values = timestamp.Elements(utility + name).Take(2).ToArray();
            if (values.Length != 1 || values[0].HasElements)
                throw new FormatException("Vigencia de autenticación incompleta.");
            var raw = values[0].Value;
            // Only an ISO 8601 form with seconds passes, with up to seven fraction digits and a
            // required Z or ±hh:mm offset; without that pattern, a value lacking an offset would
            // be parsed as local time.
            if (raw.Length > 40 ||
                !System.Text.RegularExpressions.Regex.IsMatch(raw,
                    @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
                !DateTimeOffset.TryParse(raw,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var value))
                throw new FormatException("Fecha de autenticación no admitida.");
            // For example, 10:00:00-06:00 becomes 16:00:00+00:00.
            return value.ToUniversalTime();
        }
    }
}
