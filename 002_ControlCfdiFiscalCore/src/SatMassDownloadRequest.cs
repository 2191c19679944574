/*
 * Builds the unsigned SOAP body for a mass-download request and later turns the service's
 * acknowledgment into a verification request. ForMonth checks a taxpayer profile, derives a
 * calendar-month interval and passes a SatDownloadQuery to FromQuery. FromQuery chooses the folio
 * operation or the emitted or received one and sets the solicitud attributes. Instances keep the
 * built element, the operation and the requester RFC, and CreateVerificationFromReceipt reuses
 * Operation so the receipt is read against the same operation.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Constructor puro de XML para el flujo oficial de descarga masiva. No firma, no valida TLS ni envía.
/// El emisor debe usar HTTPS, certificado confiable y la firma exacta descrita por la documentación SAT.
/// </summary>
public sealed class SatMassDownloadRequest
{
    public const string ServiceNamespace = "http://DescargaMasivaTerceros.sat.gob.mx";
    /// <summary>
    /// Never handed out directly; CreateUnsignedBody returns a deep copy, so callers can sign or
    /// edit it without changing the stored element.
    /// </summary>
    private readonly XElement body;
    private readonly string requesterRfc;
    private readonly SatDownloadDirection direction;

    public string Operation { get; }

    public SatRequestedDocumentState RequestedState { get; }

    public SatDownloadContent Content { get; }

    public static readonly Uri Endpoint = new("https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc");
    /// <summary>
    /// For a folio query this ends in ISolicitaDescargaService/SolicitaDescargaFolio.
    /// </summary>
    public string SoapAction => "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/" + Operation;
    /// <summary>
    /// Fixed values: nothing in this class signs or sends.
    /// </summary>
    public bool IsSigned => false;
    public bool IsSubmitted => false;
    internal string RequesterRfc => requesterRfc;
    internal SatDownloadQuery Query { get; }

    public XElement CreateUnsignedBody() => new(body);

    /// <summary>
    /// The constructor is private, so instances come only from FromQuery, which ForMonth also
    /// calls.
    /// </summary>
    private SatMassDownloadRequest(string operation, XElement body, SatRequestedDocumentState state, string requesterRfc, SatDownloadDirection direction, SatDownloadContent content, SatDownloadQuery query)
    { Operation = operation; this.body = body; RequestedState = state; this.requesterRfc = requesterRfc; this.direction = direction; Content = content; Query = query; }

    public SatVerificationRequest CreateVerificationFromReceipt(byte[] response)
    {
        // Passing Operation makes the reader expect the Response and Result element names of this
        // request's operation.
        var receipt = SatMassDownloadReceiptReader.Read(response, Operation);
        // Only code "5000" goes on; any other well-formed code throws.
        if (receipt.Code != "5000") throw new InvalidOperationException("El acuse no informa recepción exitosa; no se prepara verificación automática.");
        // Ordinal comparison, so an RFC that differs in letter case, or is absent, does not match.
        if (!string.Equals(receipt.RequesterRfc, requesterRfc, StringComparison.Ordinal)) throw new InvalidOperationException("El acuse no corresponde al RFC capturado en la solicitud.");
        // A missing or empty request identifier is refused.
        if (string.IsNullOrEmpty(receipt.RequestId)) throw new InvalidOperationException("El acuse no contiene un identificador de solicitud utilizable.");
        return new SatVerificationRequest(receipt.RequestId, requesterRfc);
    }

    public override string ToString() => "Solicitud local sin firma y no enviada (datos personales omitidos)";

    /// <summary>Construye una consulta mensual del mismo mes calendario del ejercicio. Ejemplo: 2026-04-01T00:00:00 al 2026-04-30T23:59:59.</summary>
    public static SatMassDownloadRequest ForMonth(
        TaxpayerProfile profile,
        SatDownloadDirection direction,
        SatRequestedDocumentState state = SatRequestedDocumentState.Vigente)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Validate returns a reason string when the profile is invalid and null otherwise.
        if (profile.Validate() is { } reason) throw new ArgumentException(reason, nameof(profile));
        if (!Enum.IsDefined(direction)) throw new ArgumentException("Dirección de descarga no admitida.", nameof(direction));
        if (!Enum.IsDefined(state)) throw new ArgumentException("Filtro de estado no admitido.", nameof(state));
        // Received downloads accept only the Vigente state here.
        if (direction == SatDownloadDirection.Recibidos && state != SatRequestedDocumentState.Vigente)
            throw new ArgumentException("La descarga XML de recibidos sólo admite vigentes; cancelados requieren un flujo de metadata separado.", nameof(state));

        // Unspecified kind means the later formatting applies no time-zone shift.
        var start = new DateTime(profile.Year, profile.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        // For month 2 of a non-leap year: start is the 1st at 00:00:00, AddMonths(1) gives March
        // 1st at 00:00:00, and minus one second gives February 28th at 23:59:59.
        var end = start.AddMonths(1).AddSeconds(-1);
        // ForMonth always asks for CFDI content and never a folio.
        return FromQuery(new SatDownloadQuery(profile.Rfc, new SatDownloadInterval(start, end), direction, SatDownloadContent.Cfdi, state, null));
    }

    /// <summary>Construye una petición de metadata o XML para un intervalo o folio ya saneado.</summary>
    public static SatMassDownloadRequest FromQuery(SatDownloadQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        XNamespace ns = ServiceNamespace;
        // A folio takes priority: the body carries only Folio and RfcSolicitante, though State,
        // Direction and Content are still stored on the instance.
        if (query.Folio is not null)
        {
            var solicitudFolio = new XElement(ns + "solicitud",
                new XAttribute("Folio", query.Folio),
                new XAttribute("RfcSolicitante", query.RequesterRfc));
            return new SatMassDownloadRequest("SolicitaDescargaFolio", new XElement(ns + "SolicitaDescargaFolio", solicitudFolio),
                query.State, query.RequesterRfc, query.Direction, query.Content, query);
        }

        // Same mapping as the receipt reader: anything but Emitidos is treated as received.
        var operation = query.Direction == SatDownloadDirection.Emitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
        // EstadoComprobante is the enum member name. Dates are written in invariant culture,
        // 24-hour form with no offset. The requester RFC appears twice, once as RfcSolicitante and
        // once as RfcEmisor or RfcReceptor depending on direction. TipoSolicitud is "CFDI" only
        // for Cfdi content and "Metadata" otherwise.
        var solicitud = new XElement(ns + "solicitud",
            new XAttribute("EstadoComprobante", query.State.ToString()),
            new XAttribute("FechaInicial", query.Interval.Start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("FechaFinal", query.Interval.End.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("RfcSolicitante", query.RequesterRfc),
            new XAttribute(query.Direction == SatDownloadDirection.Emitidos ? "RfcEmisor" : "RfcReceptor", query.RequesterRfc),
            new XAttribute("TipoSolicitud", query.Content == SatDownloadContent.Cfdi ? "CFDI" : "Metadata"));
        // The root element has the same name as the operation, which is also what the receipt's
        // Response and Result names build on.
        return new SatMassDownloadRequest(operation, new XElement(ns + operation, solicitud), query.State, query.RequesterRfc, query.Direction, query.Content, query);
    }
}
