/*
 * Reads the acknowledgment that the service returns for a download request into a
 * SatMassDownloadReceipt. The direction overload maps to an operation name and hands off to the
 * string overload. That overload checks the name against three known operations, caps input at
 * 65536 bytes and runs a depth-only pass. It then loads the document and requires a single
 * Envelope, Body, Response and Result chain whose data sits only in attributes.
 */
using System.Xml;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// From Read, Code is non-blank, while the other three are null when their attribute is absent.
/// </summary>
public sealed record SatMassDownloadReceipt(string? RequestId, string? RequesterRfc, string Code, string? Message)
{
    /// <summary>
    /// ToString hides every field, so logging a receipt prints no RFC or identifiers.
    /// </summary>
    public override string ToString() => "Respuesta de solicitud SAT (contenido omitido)";
}

public static class SatMassDownloadReceiptReader
{
    public static SatMassDownloadReceipt Read(byte[] bytes, SatDownloadDirection direction)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(direction)) throw new ArgumentException("Dirección no admitida.", nameof(direction));
        // Any defined value other than Emitidos maps to the received operation.
        return Read(bytes, direction == SatDownloadDirection.Emitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos");
    }

    public static SatMassDownloadReceipt Read(byte[] bytes, string operation)
    {
        static XElement One(XElement parent, XName name)
        {
            var values = parent.Elements(name).Take(2).ToArray();
            if (values.Length != 1) throw new FormatException("Respuesta incompleta o duplicada.");
            return values[0];
        }
        // The operation is joined into the expected element names, so only these three names can
        // shape them.
        if (operation is not ("SolicitaDescargaEmitidos" or "SolicitaDescargaRecibidos" or "SolicitaDescargaFolio"))
            throw new ArgumentException("Operación de solicitud no admitida.", nameof(operation));
        if (bytes is null || bytes.Length is 0 or > 65536) throw new FormatException("Respuesta vacía o excesiva.");
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 };
        // Same depth-only pre-pass as the verification reader: anything nested deeper than 16
        // fails before the tree is built.
        using (var guard = XmlReader.Create(new MemoryStream(bytes, false), settings))
            while (guard.Read()) if (guard.Depth > 16) throw new FormatException("Respuesta demasiado anidada.");
        using var stream = new MemoryStream(bytes, false);
        using var reader = XmlReader.Create(stream, settings);
        var root = XDocument.Load(reader).Root;
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace sat = "http://DescargaMasivaTerceros.sat.gob.mx";
        XNamespace xs = "http://www.w3.org/2001/XMLSchema-instance";
        if (root?.Name != soap + "Envelope") throw new FormatException("No es respuesta SOAP admitida.");
        var body = One(root, soap + "Body");
        // A Fault is refused explicitly, and the one-child rule also refuses extra siblings.
        if (body.Elements().Count() != 1 || body.Elements(soap + "Fault").Any()) throw new FormatException("Respuesta ambigua o fallo SOAP.");
        // For SolicitaDescargaEmitidos, this expects SolicitaDescargaEmitidosResponse wrapping
        // SolicitaDescargaEmitidosResult.
        var response = One(body, sat + operation + "Response");
        if (response.Elements().Count() != 1) throw new FormatException("Respuesta ambigua.");
        var result = One(response, sat + operation + "Result");
        // The result must have no child elements and no non-whitespace text, and must not be
        // marked xsi:nil true or 1.
        if (result.HasElements || !string.IsNullOrWhiteSpace(result.Value) || (string?)result.Attribute(xs + "nil") is "true" or "1") throw new FormatException("Resultado vacío o incompatible.");
        // Absent attributes come back null here; only text longer than max fails.
        static string? Attr(string name, int max, XElement result) { var v = (string?)result.Attribute(name); if (v?.Length > max) throw new FormatException("Campo de respuesta demasiado largo."); return v; }
        var code = Attr("CodEstatus", 64, result);
        if (string.IsNullOrWhiteSpace(code)) throw new FormatException("Respuesta sin código utilizable.");
        return new SatMassDownloadReceipt(Attr("IdSolicitud", 128, result), Attr("RfcSolicitante", 64, result), code, Attr("Mensaje", 2048, result));
    }
}
