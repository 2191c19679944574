using System.Text.Json;

namespace ControlCfdiFiscal.Services;

/// <summary>Resultado de la acción tls-check del sidecar para un host SAT: errno de curl
/// (0 correcto).</summary>
internal sealed record CiecTlsHost(string Host, int Errno);

/// <summary>Si la descarga con CIEC puede iniciar y el mensaje para el usuario.</summary>
internal sealed record CiecTlsResult(bool Ready, string Message);

static partial class CiecTlsChain
{
    /// <summary>Lee la línea de tls-check: {"event":"tls-check","hosts":[{"host":…,"errno":…}]}.
    /// Solo los dos hosts SAT conocidos, cada uno una vez; cualquier otra forma no es un
    /// diagnóstico y devuelve null.</summary>
    internal static IReadOnlyList<CiecTlsHost>? ParseCheck(string line)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 4 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("event", out JsonElement name)
                || name.ValueKind != JsonValueKind.String || name.GetString() != "tls-check"
                || !root.TryGetProperty("hosts", out JsonElement hosts) || hosts.ValueKind != JsonValueKind.Array
                || hosts.GetArrayLength() is < 1 or > 2) return null;
            List<CiecTlsHost> result = [];
            foreach (JsonElement entry in hosts.EnumerateArray())
            {
                string? host = entry.GetProperty("host").GetString();
                int errno = entry.GetProperty("errno").GetInt32();
                if (host is null || !Hosts.Contains(host) || result.Any(h => h.Host == host) || errno is < 0 or > 999) return null;
                result.Add(new CiecTlsHost(host, errno));
            }
            return result;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
    }
}
