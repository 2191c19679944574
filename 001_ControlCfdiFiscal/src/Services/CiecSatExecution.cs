/*
 * Limits which addresses the CIEC flow may use and validates what a query asks for. CiecOrigins
 * accepts only HTTPS URLs on port 443, with no user info, on two fixed hosts. Checked normalizes
 * the RFC, period and destination and returns a corrected copy, which Accepts then uses to keep
 * only matching documents.
 */
using System.IO;
using System.Net.Sockets;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class CiecOrigins
{
    internal const string Entry = "https://portalcfdi.facturaelectronica.sat.gob.mx/";
    internal static bool Allows(string? value)
    {
        // Backslashes and control characters are refused before parsing, as are relative or
        // unparseable strings.
        if (value == null || value.Any(char.IsControl) || value.Contains('\\') || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        // An explicit port such as :8443 fails; a URL with no port reads as 443.
        bool secureOrigin = uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && uri.UserInfo.Length == 0;
        var host = uri.IdnHost;
        return secureOrigin && (host.Equals("portalcfdi.facturaelectronica.sat.gob.mx", StringComparison.OrdinalIgnoreCase)
            || host.Equals("cfdiau.sat.gob.mx", StringComparison.OrdinalIgnoreCase));
    }

    internal static string HostOnly(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.IdnHost : "origen no reconocido";
}

internal sealed record CiecContext(string Rfc, DateTime From, DateTime To, bool Issued, string Destination)
{
    internal bool Both { get; init; }
    internal string DirectionLabel => Both ? "Ambos" : Issued ? "Emitidos" : "Recibidos";
    internal CiecContext Checked()
    {
        var normalizedRfc = Rfc.Trim().ToUpperInvariant();
        // Length alone decides the kind: 12 characters means persona moral, anything else persona
        // física.
        var kind = normalizedRfc.Length == 12 ? TaxpayerKind.PersonaMoral : TaxpayerKind.PersonaFisica;
        if (new TaxpayerProfile(normalizedRfc, kind, 2022, 1).Validate() is { } rfcProblem) throw new ArgumentException(rfcProblem);
        if (From.Date > To.Date || To.Year > 2100) throw new ArgumentException("Revisa el periodo de emisión, desde y hasta.");
        if (SatBatchPeriodNotice.Check(DateOnly.FromDateTime(From)) is { } periodProblem) throw new ArgumentException(periodProblem);
        var path = SubmissionStoragePath.Check(Destination);
        var scratch = SubmissionStoragePath.Check(CiecScratch.Root);
        // Appending the separator stops a sibling such as scratch2 from counting as inside
        // scratch; case is ignored.
        if (path.Equals(scratch, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(scratch + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Elige una carpeta de resultados fuera de las sesiones temporales CIEC.");
        if (CiecWorkspace.IsInside(path)) throw new ArgumentException("Elige una carpeta de resultados propia, no la carpeta técnica del programa.");
        return this with { Rfc = normalizedRfc, From = From.Date, To = To.Date, Destination = path };
    }

    /// <summary>
    /// Both matches either side, otherwise issuer or receiver; the range is inclusive, so a
    /// document issued at 23:59 on the To date passes.
    /// </summary>
    internal bool Accepts(CfdiDocument document) => (Both
        ? document.IssuerRfc.Equals(Rfc, StringComparison.OrdinalIgnoreCase) || document.ReceiverRfc.Equals(Rfc, StringComparison.OrdinalIgnoreCase)
        : (Issued ? document.IssuerRfc : document.ReceiverRfc).Equals(Rfc, StringComparison.OrdinalIgnoreCase))
        && document.IssuedAt.Date >= From.Date && document.IssuedAt.Date <= To.Date;
}
