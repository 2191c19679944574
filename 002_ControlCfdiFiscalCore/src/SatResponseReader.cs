/*
 * Parses a SAT consultation SOAP reply into SatResponseFields and rejects anything that departs
 * from one expected shape. Read first limits the input size, then makes a preflight pass over the
 * raw bytes to check nesting depth, then loads the XML and walks Envelope, Body, ConsultaResponse
 * and ConsultaResult. Each of those steps goes through Single, so a missing or repeated element
 * fails. The local function F pulls out the field values, and every rejection raised by this code
 * is a FormatException.
 */
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

public static class SatResponseReader
{
    public const int MaxBytes = 65536;
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Service = "http://tempuri.org/";
    static readonly XNamespace Data = "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    public static SatResponseFields Read(byte[] bytes)
    {
        // Null, empty and over-65536-byte inputs are refused before any XML reader is created.
        if (bytes is null || bytes.Length > MaxBytes || bytes.Length == 0)
            throw new FormatException("Respuesta SAT vacía o demasiado grande.");
        // DTDs are prohibited and no resolver is set, so no external entities are fetched; the
        // character cap equals the byte cap.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxBytes };
        using var ms = new MemoryStream(bytes, false);
        // The preflight reader streams every node without building a tree and throws once depth
        // exceeds 16, so deeply nested input is refused before XDocument allocates it.
        using (var preflight = XmlReader.Create(ms, settings))
            while (preflight.Read()) if (preflight.Depth > 16) throw new FormatException("Respuesta SAT demasiado anidada.");
        // The preflight pass consumed the stream, so it is rewound for the real load.
        ms.Position = 0;
        using var reader = XmlReader.Create(ms, settings);
        var doc = XDocument.Load(reader);
        var envelope = doc.Root;
        if (envelope?.Name != Soap + "Envelope") throw new FormatException("Respuesta SOAP no reconocida.");
        var body = Single(envelope, Soap + "Body");
        if (body.Elements(Soap + "Fault").Any()) throw new FormatException("El servicio devolvió un fallo SOAP.");
        // This runs after the fault test so a SOAP fault gets its own message; any extra sibling
        // element makes the body ambiguous.
        if (body.Elements().Count() != 1) throw new FormatException("Cuerpo SOAP ambiguo.");
        var operation = Single(body, Service + "ConsultaResponse");
        if (operation.Elements().Count() != 1) throw new FormatException("Respuesta de consulta ambigua.");
        var result = Single(operation, Service + "ConsultaResult");
        var nil = (string?)result.Attribute(Xsi + "nil"); if (nil is "true" or "1") throw new FormatException("Respuesta de consulta vacía.");
        // Returns null when the field is absent or marked nil. Throws when the field is repeated,
        // has child elements, is longer than 1024 characters, or is nil yet holds non-blank text.
        string? F(string name)
        {
            var values = result.Elements(Data + name).ToArray();
            if (values.Length > 1) throw new FormatException("Campo de respuesta duplicado.");
            if (values.Length == 0) return null;
            var item = values[0];
            if (item.HasElements || item.Value.Length > 1024) throw new FormatException("Campo de respuesta incompatible.");
            var n = (string?)item.Attribute(Xsi + "nil");
            if (n is "true" or "1") { if (!string.IsNullOrWhiteSpace(item.Value)) throw new FormatException("Campo nulo contradictorio."); return null; }
            return item.Value;
        }
        // Only the status code is required; the other four fields may be null.
        var code = F("CodigoEstatus"); if (string.IsNullOrWhiteSpace(code)) throw new FormatException("Respuesta sin código de estatus.");
        return new SatResponseFields(code, F("Estado"), F("EsCancelable"), F("EstatusCancelacion"), F("ValidacionEFOS"));
    }

    static XElement Single(XElement parent, XName name)
    {
        var values = parent.Elements(name).ToArray();
        if (values.Length != 1) throw new FormatException("Estructura de respuesta SAT incompleta o duplicada.");
        return values[0];
    }
}
