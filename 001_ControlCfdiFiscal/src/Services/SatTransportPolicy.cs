/*
 * Rejects HTTP handler chains whose innermost handler would follow redirects, keep cookies,
 * decompress responses, send credentials or use custom certificate validation. Delegating handlers
 * are unwrapped recursively until the terminal handler is reached. Handler types other than
 * HttpClientHandler and SocketsHttpHandler pass without checks.
 */
namespace ControlCfdiFiscal.Services;

internal static class SatTransportPolicy
{
    internal static void Validate(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (handler is DelegatingHandler delegating)
        { Validate(delegating.InnerHandler ?? throw new ArgumentException("Transporte incompleto.")); return; }
        if (handler is HttpClientHandler http && (http.AllowAutoRedirect || http.UseCookies
            || http.AutomaticDecompression != System.Net.DecompressionMethods.None || http.UseDefaultCredentials
            || http.Credentials is not null || http.ServerCertificateCustomValidationCallback is not null))
            throw new ArgumentException("Configuración HTTP no admitida: no redirecciones, cookies, credenciales implícitas ni validación TLS personalizada.");
        if (handler is SocketsHttpHandler sockets && (sockets.AllowAutoRedirect||sockets.UseCookies
            ||sockets.AutomaticDecompression!=System.Net.DecompressionMethods.None||sockets.Credentials is not null
            ||sockets.SslOptions.RemoteCertificateValidationCallback is not null))
            throw new ArgumentException("Configuración HTTP no admitida para credenciales SAT.");
    }
}
