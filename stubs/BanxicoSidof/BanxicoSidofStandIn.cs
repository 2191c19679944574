// Local stand-in for Banxico SIE and SIDOF, used by tests only (never part of the product).
// It listens on 127.0.0.1 with a raw TcpListener and answers the three requests the INPC refresh
// makes (LatePaymentCatalog.RefreshAsync and LatePaymentDofUpdater.FetchAsync):
//   GET  /SieInternet/consultarDirectorioInternetAction.do?...  -> the SP1 CSV it was given
//   POST /busqueda/cargaNotas/                                   -> {"messageCode":200,"Notas":[...],"totalRegistros":n}
//   GET  /notas/docFuente/{codNota}                              -> the note's HTML
// CreateClient() returns an HttpClient whose handler sends the official https URLs here.
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ControlCfdiFiscal.Stubs.BanxicoSidof;

/// <summary>One SIDOF note: date "dd-MM-yyyy", title, 6–9 digit code and the HTML of docFuente.</summary>
public sealed record SidofNote(string Fecha, string Titulo, string CodNota, string Html);

public sealed class BanxicoSidofStandIn : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();
    private readonly string csv;
    private readonly IReadOnlyList<SidofNote> notes;
    public int Port { get; }

    /// <param name="csv">Body served as the Banxico SIE CSV (lines such as "2026-08,145.462").</param>
    /// <param name="notes">Notes served by the SIDOF search, newest first; null serves none.</param>
    public BanxicoSidofStandIn(string csv, IReadOnlyList<SidofNote>? notes = null)
    {
        this.csv = csv;
        this.notes = notes ?? [];
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    public HttpClient CreateClient() => new(new Redirect(Port)) { Timeout = TimeSpan.FromSeconds(20) };

    private sealed class Redirect(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    private async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            var one = new byte[1];
            // Headers end at the first blank line.
            while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                if (await stream.ReadAsync(one) == 0) return;
                head.Add(one[0]);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var parts = lines[0].Split(' ');
            var method = parts[0];
            var target = parts[1];
            var length = lines.Select(l => l.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(p => int.Parse(p[1].Trim(), CultureInfo.InvariantCulture)).FirstOrDefault();
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                var n = await stream.ReadAsync(body.AsMemory(read));
                if (n == 0) break;
                read += n;
            }
            var path = target.Split('?')[0];
            var (status, type, text) = Answer(method, path, Encoding.UTF8.GetString(body));
            var payload = Encoding.UTF8.GetBytes(text);
            var header = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
            await stream.WriteAsync(payload);
        }
    }

    private (int, string, string) Answer(string method, string path, string body)
    {
        if (method == "GET" && path == "/SieInternet/consultarDirectorioInternetAction.do") return (200, "text/csv", csv);
        if (method == "POST" && path == "/busqueda/cargaNotas/")
        {
            var form = body.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));
            int start = int.Parse(form.GetValueOrDefault("start", "0"), CultureInfo.InvariantCulture);
            int size = int.Parse(form.GetValueOrDefault("length", "100"), CultureInfo.InvariantCulture);
            var page = notes.Skip(start).Take(size).Select(n => new { fecha = n.Fecha, titulo = n.Titulo, codNota = n.CodNota });
            return (200, "application/json", JsonSerializer.Serialize(new { messageCode = 200, Notas = page, totalRegistros = notes.Count }));
        }
        if (method == "GET" && path.StartsWith("/notas/docFuente/", StringComparison.Ordinal))
        {
            var note = notes.FirstOrDefault(n => n.CodNota == path["/notas/docFuente/".Length..]);
            if (note is not null) return (200, "text/html", note.Html);
        }
        return (404, "text/plain", "No encontrado");
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
        stop.Dispose();
    }
}
