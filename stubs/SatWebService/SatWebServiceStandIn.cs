// Local stand-in for SAT's mass-download web services (Autenticacion, SolicitaDescarga*,
// VerificaSolicitudDescarga, Descargar) and for ConsultaCFDI, used by tests only (never part of the
// product). It listens on 127.0.0.1 with a raw TcpListener and answers in the shapes the program's
// readers demand. It issues tokens and refuses any call without a live one (401), records every
// request with its RFC, dates and direction, and builds each package ZIP from the CFDI XML files of
// the folder it is given, filtered by RFC, direction, period and state. ConsultaCFDI answers from the
// same files: Vigente, or Cancelado for the UUIDs it is told are cancelled. The client's XML-DSig is
// only parsed, never checked. CreateHandler() returns a handler that sends SAT's https URLs here.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Stubs.SatWebService;

/// <summary>One request as the stand-in understood it.</summary>
public sealed record SatStandInRequest(string Operation, string? Rfc, string? From, string? Through, string? Direction, string? Type);

public sealed class SatWebServiceStandIn : IDisposable
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Des = "http://DescargaMasivaTerceros.sat.gob.mx",
        Auth = "http://DescargaMasivaTerceros.gob.mx", Tempuri = "http://tempuri.org/",
        Consulta = "http://schemas.datacontract.org/2004/07/Sat.Cfdi.Negocio.ConsultaCfdi.Servicio",
        Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
        Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd",
        Cfdi4 = "http://www.sat.gob.mx/cfd/4", Tfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
    sealed record Cfdi(string Uuid, string Issuer, string Receiver, DateTime Issued, string Total, string Type, string File, bool Cancelled);
    sealed record Solicitud(string Rfc, string Direction, DateTime From, DateTime Through, string Type, string State, string? Folio);

    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource stop = new();
    readonly string folder;
    readonly HashSet<string> cancelled;
    readonly HashSet<string> tokens = [];
    readonly Dictionary<string, Solicitud> solicitudes = [];
    public int Port { get; }
    /// <summary>Requests served so far, in order.</summary>
    public List<SatStandInRequest> Requests { get; } = [];
    /// <summary>When set, Autentica answers 401 as for a rejected e.firma.</summary>
    public bool RejectAuthentication { get; set; }

    /// <param name="folder">Folder with the CFDI 4.0 XML files to serve.</param>
    /// <param name="cancelledUuids">UUIDs reported as cancelled.</param>
    public SatWebServiceStandIn(string folder, IEnumerable<string>? cancelledUuids = null)
    {
        this.folder = folder;
        cancelled = new(cancelledUuids ?? [], StringComparer.OrdinalIgnoreCase);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>Forgets every issued token, so the next call with one gets 401.</summary>
    public void RevokeTokens() { lock (tokens) tokens.Clear(); }

    /// <summary>A handler that passes the program's transport policy and sends SAT's URLs here.</summary>
    public HttpMessageHandler CreateHandler() => new Redirect(Port);

    sealed class Redirect(int port) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None, UseDefaultCredentials = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            var one = new byte[1];
            while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                if (await stream.ReadAsync(one) == 0) return;
                head.Add(one[0]);
            }
            var headers = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n").Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"), CultureInfo.InvariantCulture)];
            for (int read = 0, n; read < body.Length && (n = await stream.ReadAsync(body.AsMemory(read))) > 0;) read += n;
            int status; string text;
            try { (status, text) = Answer(headers.GetValueOrDefault("SOAPAction", "").Trim('"'), headers.GetValueOrDefault("Authorization"), XDocument.Parse(Encoding.UTF8.GetString(body))); }
            catch (Exception e) when (e is System.Xml.XmlException or InvalidOperationException) { (status, text) = (500, "Solicitud no válida"); }
            var payload = Encoding.UTF8.GetBytes(text);
            var reason = status switch { 200 => "OK", 401 => "Unauthorized", _ => "Error" };
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(payload);
        }
    }

    void Record(string operation, string? rfc, string? from = null, string? through = null, string? direction = null, string? type = null)
    { lock (Requests) Requests.Add(new(operation, rfc, from, through, direction, type)); }

    static string Envelope(XElement body, XElement? header = null) =>
        new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), header is null ? null : new XElement(Soap + "Header", header), new XElement(Soap + "Body", body))
            .ToString(SaveOptions.DisableFormatting);

    (int, string) Answer(string action, string? authorization, XDocument request)
    {
        var operation = action[(action.LastIndexOf('/') + 1)..];
        if (operation == "Consulta") return (200, Query((string)request.Descendants(Tempuri + "expresionImpresa").Single()));
        if (operation == "Autentica")
        {
            Record("Autentica", null);
            _ = request.Descendants(Wsse + "BinarySecurityToken").Single();
            if (RejectAuthentication) return (401, "");
            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "." + Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            var now = DateTime.UtcNow;
            // The stamp advertises a five-minute expiry, but a token issued here stays valid until
            // RevokeTokens is called, unlike SAT, which rejects a token once it has expired.
            var stamp = new XElement(Wsse + "Security", new XElement(Wsu + "Timestamp",
                new XElement(Wsu + "Created", now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
                new XElement(Wsu + "Expires", now.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))));
            return (200, Envelope(new XElement(Auth + "AutenticaResponse", new XElement(Auth + "AutenticaResult", token)), stamp));
        }
        var presented = authorization is { } a && a.StartsWith("WRAP access_token=\"", StringComparison.Ordinal) ? a[19..^1] : null;
        lock (tokens) if (presented is null || !tokens.Contains(presented)) { Record(operation + ":401", null); return (401, ""); }
        var args = request.Descendants().Single(e => e.Name == Des + "solicitud" || e.Name == Des + "peticionDescarga");
        string? A(string name) => (string?)args.Attribute(name);
        if (operation.StartsWith("SolicitaDescarga", StringComparison.Ordinal))
        {
            var direction = operation == "SolicitaDescargaEmitidos" ? "Emitidos" : "Recibidos";
            Record(operation, A("RfcSolicitante"), A("FechaInicial"), A("FechaFinal"), A("Folio") is null ? direction : null, A("TipoSolicitud"));
            var id = Guid.NewGuid().ToString("D");
            DateTime Date(string? v) => v is null ? default : DateTime.ParseExact(v, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            // Every request is accepted with code 5000, including an exact repeat of an earlier
            // one; SAT instead answers 5005 to a duplicate request.
            lock (solicitudes) solicitudes[id] = new(A("RfcSolicitante")!, direction, Date(A("FechaInicial")), Date(A("FechaFinal")), A("TipoSolicitud") ?? "CFDI", A("EstadoComprobante") ?? "Todos", A("Folio"));
            return (200, Envelope(new XElement(Des + operation + "Response", new XElement(Des + operation + "Result",
                new XAttribute("IdSolicitud", id), new XAttribute("RfcSolicitante", A("RfcSolicitante")!), new XAttribute("CodEstatus", "5000"), new XAttribute("Mensaje", "Solicitud Aceptada")))));
        }
        if (operation == "VerificaSolicitudDescarga")
        {
            Record(operation, A("RfcSolicitante"));
            Solicitud? s; lock (solicitudes) solicitudes.TryGetValue(A("IdSolicitud") ?? "", out s);
            var found = s is null || s.Rfc != A("RfcSolicitante") ? null : Matches(s);
            // The first verification already reports state 3 (finished). SAT can first report
            // state 1 (accepted) or 2 (in process) while it prepares the packages.
            var (state, code, message) = found is null ? (5, "5004", "No se encontró la solicitud")
                : found.Count == 0 ? (5, "5004", "No se encontró la información")
                : (3, "5000", "Solicitud Aceptada");
            return (200, Envelope(new XElement(Des + "VerificaSolicitudDescargaResponse", new XElement(Des + "VerificaSolicitudDescargaResult",
                new XAttribute("CodEstatus", "5000"), new XAttribute("EstadoSolicitud", state), new XAttribute("CodigoEstadoSolicitud", code),
                new XAttribute("NumeroCFDIs", state == 3 ? found!.Count : 0), new XAttribute("Mensaje", message),
                state == 3 ? new XElement(Des + "IdsPaquetes", A("IdSolicitud") + "_01") : null))));
        }
        if (operation == "Descargar")
        {
            Record(operation, A("RfcSolicitante"));
            var package = A("IdPaquete") ?? "";
            // Each request has at most one package, its id plus "_01". SAT splits a large result
            // across several packages.
            Solicitud? s; lock (solicitudes) solicitudes.TryGetValue(package.EndsWith("_01", StringComparison.Ordinal) ? package[..^3] : "", out s);
            var zip = s is null || s.Rfc != A("RfcSolicitante") ? null : Zip(s, Matches(s));
            var header = new XElement(Des + "respuesta", new XAttribute("CodEstatus", zip is null ? "5007" : "5000"), new XAttribute("Mensaje", zip is null ? "No existe el paquete solicitado" : "Solicitud Aceptada"));
            return (200, Envelope(new XElement(Des + "RespuestaDescargaMasivaTercerosSalida", new XElement(Des + "Paquete", zip is null ? "" : Convert.ToBase64String(zip))), header));
        }
        return (500, "Operación desconocida");
    }

    IEnumerable<Cfdi> Read() => Directory.EnumerateFiles(folder, "*.xml").Select(path =>
    {
        var root = XDocument.Load(path).Root!;
        var stamp = root.Descendants(Tfd + "TimbreFiscalDigital").Single();
        var uuid = ((string)stamp.Attribute("UUID")!).ToUpperInvariant();
        return new Cfdi(uuid, (string)root.Element(Cfdi4 + "Emisor")!.Attribute("Rfc")!, (string)root.Element(Cfdi4 + "Receptor")!.Attribute("Rfc")!,
            DateTime.Parse((string)root.Attribute("Fecha")!, CultureInfo.InvariantCulture), (string)root.Attribute("Total")!,
            (string)root.Attribute("TipoDeComprobante")!, path, cancelled.Contains(uuid));
    });

    List<Cfdi> Matches(Solicitud s) => Read().Where(c => s.Folio is not null ? c.Uuid.Equals(s.Folio, StringComparison.OrdinalIgnoreCase) && (c.Issuer == s.Rfc || c.Receiver == s.Rfc)
        : (s.Direction == "Emitidos" ? c.Issuer : c.Receiver) == s.Rfc && c.Issued >= s.From && c.Issued <= s.Through
          && (s.State == "Todos" || (s.State == "Cancelado") == c.Cancelled)).ToList();

    static byte[] Zip(Solicitud s, List<Cfdi> documents)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            if (s.Type == "Metadata")
            {
                // Names, the PAC RFC and the certification time are fixed values, with the
                // certification time equal to the issue time, and the cancellation date is always
                // empty. SAT's metadata carries the actual names, PAC, certification time and
                // cancellation date.
                var lines = new[] { "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion" }
                    .Concat(documents.Select(c => $"{c.Uuid}~{c.Issuer}~EMISOR~{c.Receiver}~RECEPTOR~SAT970701NN3~{c.Issued:yyyy-MM-dd HH:mm:ss}~{c.Issued:yyyy-MM-dd HH:mm:ss}~{c.Total}~{c.Type}~{(c.Cancelled ? 0 : 1)}~"));
                using var writer = new StreamWriter(zip.CreateEntry("metadata.txt").Open(), new UTF8Encoding(false));
                writer.Write(string.Join("\r\n", lines));
            }
            else foreach (var c in documents)
                {
                    using var entry = zip.CreateEntry(c.Uuid + ".xml").Open();
                    entry.Write(File.ReadAllBytes(c.File));
                }
        }
        return memory.ToArray();
    }

    string Query(string expression)
    {
        var fields = expression.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        // Only id, re and rr are matched, and the total tt in the expression is ignored, unlike
        // ConsultaCFDI, which also checks the total.
        var document = Read().FirstOrDefault(c => c.Uuid.Equals(fields.GetValueOrDefault("id"), StringComparison.OrdinalIgnoreCase)
            && c.Issuer == fields.GetValueOrDefault("re") && c.Receiver == fields.GetValueOrDefault("rr"));
        Record("Consulta", fields.GetValueOrDefault("re"));
        XElement F(string name, string? value) => new(Consulta + name, value);
        // A found document always gets "Cancelable sin aceptación" and every answer gets
        // ValidacionEFOS "200"; SAT reports each document's actual cancellability.
        return Envelope(new XElement(Tempuri + "ConsultaResponse", new XElement(Tempuri + "ConsultaResult", new XAttribute(XNamespace.Xmlns + "a", Consulta),
            F("CodigoEstatus", document is null ? "N - 602: Comprobante no encontrado." : "S - Comprobante obtenido satisfactoriamente."),
            F("EsCancelable", document is null ? null : "Cancelable sin aceptación"),
            F("Estado", document is null ? "No Encontrado" : document.Cancelled ? "Cancelado" : "Vigente"),
            F("EstatusCancelacion", document?.Cancelled == true ? "Cancelado sin aceptación" : ""),
            F("ValidacionEFOS", "200"))));
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
        stop.Dispose();
    }
}
