namespace ControlCfdiFiscal.Core;

using System.Xml.Linq;

/// <summary>
/// Explicit, unsent-safe bridge between a fresh verification attempt and a
/// package response. Capturing the context intentionally does not invoke SAT.
/// </summary>
public sealed class SatPackageDownloadContext : IDisposable
{
    private readonly string requestId;
    private readonly string requesterRfc;
    private readonly string packageId;
    private readonly Action? reserve;
    private SatVerificationHistory? source;
    private SatVerificationAttempt? verification;
    private int revision;
    private bool asserted;
    private bool disposed;

    internal string RequestId => requestId;
    internal string RequesterRfc => requesterRfc;
    internal string PackageId => packageId;
    internal string? CriteriaHash { get; }
    internal DateTimeOffset VerificationCompletedUtc => verification?.CompletedUtc
        ?? throw new InvalidOperationException("El contexto todavía no está ligado a una verificación.");
    /// <summary>True once the transport began the reservation that declares this download.</summary>
    public bool TransportStarted { get; private set; }

    /// <summary>
    /// Keeps the history reference, its latest attempt and its attempt count so EnsureCurrent can
    /// spot a newer attempt.
    /// </summary>
    private SatPackageDownloadContext(SatVerificationHistory history, string id)
    {
        source = history;
        verification = history.Latest;
        revision = history.Attempts.Count;
        requestId = history.RequestId;
        requesterRfc = history.RequesterRfc;
        packageId = id;
    }

    /// <summary>
    /// A context for one package of a stored query. It binds to the first history EnsureCurrent
    /// accepts, and the reservation runs only when the transport calls Reserve.
    /// </summary>
    public SatPackageDownloadContext(string criteriaHash, string requestId, string requesterRfc, string packageId, Action reserve)
    {
        ArgumentNullException.ThrowIfNull(reserve);
        // Same identifier rules as the verification history; the package id must be a SAT id.
        _ = new SatVerificationHistory(requestId, requesterRfc);
        if (string.IsNullOrEmpty(packageId) || packageId.Length > 128 || packageId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-'))
            throw new ArgumentException("Identificador de paquete no admitido.", nameof(packageId));
        CriteriaHash = criteriaHash;
        this.requestId = requestId;
        this.requesterRfc = requesterRfc;
        this.packageId = packageId;
        this.reserve = reserve;
    }

    /// <summary>
    /// Runs the reservation once; from that moment the download counts as declared
    /// (TransportStarted) even if the reservation itself fails.
    /// </summary>
    public void Reserve()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (asserted || reserve is null || TransportStarted)
            throw new InvalidOperationException("El paquete no admite otra reserva en este contexto.");
        TransportStarted = true;
        reserve();
    }

    /// <summary>
    /// Records that the context was refused before any transport was created; no reservation is
    /// accepted afterwards.
    /// </summary>
    public void MarkAssertedBeforeTransportCreation()
    {
        if (TransportStarted) throw new InvalidOperationException("La descarga ya se declaró.");
        asserted = true;
    }

    public void Dispose()
    {
        disposed = true;
        source = null;
        verification = null;
    }

    /// <summary>Captures a local, validated reference. Redact any displayed copy.</summary>
    public static SatPackageDownloadContext Capture(SatVerificationHistory history, string packageId)
    {
        ArgumentNullException.ThrowIfNull(history);
        // The package ID must appear, with ordinal comparison, in the latest verification
        // response; an empty ID is refused.
        if (!history.CanRequestPackages || string.IsNullOrEmpty(packageId) || !history.Latest.Response.PackageIds.Contains(packageId, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("La última verificación no permite solicitar ese paquete.");
        }

        return new(history, packageId);
    }

    /// <summary>Rejects an old context after the same history receives a newer attempt.</summary>
    public void EnsureCurrent(SatVerificationHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        ObjectDisposedException.ThrowIf(disposed, this);
        // A context made for a stored query binds to the first history that matches its identity
        // and still lists the package.
        if (source is null && history.RequestId == requestId && history.RequesterRfc == requesterRfc
            && history.CanRequestPackages && history.Latest!.Response!.PackageIds.Contains(packageId, StringComparer.Ordinal))
        {
            source = history;
            verification = history.Latest;
            revision = history.Attempts.Count;
        }
        // Any change to the same history object, a different object, or the loss of package
        // permission invalidates the context.
        if (!ReferenceEquals(source, history) || history.RequestId != requestId || history.RequesterRfc != requesterRfc
            || history.Attempts.Count != revision || !ReferenceEquals(history.Latest, verification)
            || !history.CanRequestPackages || !history.Latest.Response.PackageIds.Contains(packageId, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("El historial cambió o pertenece a otro contexto. Revisa la última verificación antes de continuar.");
        }
    }

    /// <summary>
    /// Decodes bytes provided by the local caller after the send and strictly
    /// parses the SOAP response. The method never contacts SAT and does not
    /// infer download, file, expiry, or integrity success.
    /// </summary>
    public SatPackageDownloadAttempt ReadResponse(byte[] xml, DateTimeOffset startedUtc, DateTimeOffset completedUtc)
    {
        // Reception cannot start before the captured verification completed or end before it
        // started; a default start is refused.
        if (startedUtc == default || startedUtc < VerificationCompletedUtc || completedUtc < startedUtc)
        {
            throw new ArgumentException("Fechas de recepción incompatibles con la verificación capturada.");
        }

        EnsureCurrent(source!);
        var response = SatPackageResponseReader.Read(xml);
        return new(this, response, startedUtc, completedUtc);
    }

    public override string ToString() => "Contexto local de paquete (identificadores omitidos; sin envío acreditado)";
}

public sealed class SatPackageDownloadAttempt : IDisposable
{
    internal SatPackageDownloadContext Context { get; }
    public DateTimeOffset StartedUtc { get; }
    public DateTimeOffset CompletedUtc { get; }
    public bool HasPackage => response?.HasPackage == true;
    internal string ResponseCode => response?.Code ?? throw new ObjectDisposedException(nameof(SatPackageDownloadAttempt));
    private SatPackageResponse? response;
    private SatPackageArchive? stored;

    /// <summary>
    /// The package released once for local saving, or null when the answer carries no package. The
    /// same object comes back on every read, so wiping its Archive wipes the only released copy.
    /// </summary>
    public SatPackageArchive? Response => stored ??= HasPackage
        ? new(response!.CopyPackage(), CompletedUtc, new(Context.VerificationCompletedUtc, StartedUtc))
        : null;

    internal SatPackageDownloadAttempt(SatPackageDownloadContext context, SatPackageResponse response, DateTimeOffset start, DateTimeOffset end) =>
        (Context, this.response, StartedUtc, CompletedUtc) = (context, response, start, end);

    /// <summary>
    /// Copies the package into a separate response for persistence. Disposing
    /// the attempt clears the original; the copy is independent and owned by
    /// the caller. The response code/message are not evidence of download.
    /// </summary>
    public SatPackageResponse CopyForStorage(SatVerificationHistory history)
    {
        // Checked before EnsureCurrent so a disposed attempt fails the same way whatever the
        // history state is.
        ObjectDisposedException.ThrowIf(response is null, this);
        Context.EnsureCurrent(history);
        if (!response.HasPackage)
        {
            throw new InvalidOperationException("La respuesta no contiene un paquete utilizable.");
        }

        // The copy owns its own bytes, so disposing this attempt does not clear what the caller
        // stores.
        return new(response.Code, response.Message, response.CopyPackage());
    }

    public void Dispose()
    {
        response?.Dispose();
        response = null;
    }

    public override string ToString() => "Recepción local de paquete (contenido omitido; procedencia no verificada)";
}

/// <summary>Package bytes released for saving, with the time the answer completed.</summary>
public sealed record SatPackageArchive(byte[] Archive, DateTimeOffset CompletedUtc, SatPackageConsentUsage ConsentUsage)
{
    public override string ToString() => "Paquete SAT para guardado local (contenido omitido)";
}

/// <summary>
/// The verification whose listing allowed the download and the moment the download began; a
/// receipt keeps both so a saved archive can be tied back to that verification.
/// </summary>
public sealed record SatPackageConsentUsage(DateTimeOffset VerificationCompletedUtc, DateTimeOffset StartedUtc);

/// <summary>Checked package response boundary; never sends, downloads, or verifies.</summary>
public sealed class SatPackageResponse : IDisposable
{
    public string Code { get; }
    public string? Message { get; }
    public int PackageLength => package?.Length ?? 0;
    public bool HasPackage => !disposed && package is { Length: > 0 };
    private byte[]? package;
    private bool disposed;

    internal SatPackageResponse(string code, string? message, byte[]? bytes) =>
        (Code, Message, package) = (code, message, bytes);

    public byte[] CopyPackage()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (package is null) throw new InvalidOperationException("La respuesta no contiene un paquete utilizable.");
        return (byte[])package.Clone();
    }

    public void Dispose()
    {
        // Package bytes are zeroed rather than only dropped. Dispose may run more than once.
        if (package is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(package);
        package = null;
        disposed = true;
    }
    public override string ToString() => "Respuesta de paquete SAT (contenido omitido; no acredita descarga)";
}

public static class SatPackageResponseReader
{
    public const int MaxResponseBytes = 16 * 1024 * 1024;
    public const int MaxPackageBytes = 10 * 1024 * 1024;

    public static SatPackageResponse Read(byte[] bytes)
    {
        // Empty, null or oversized input is refused before any parsing.
        if (bytes is null || bytes.Length > MaxResponseBytes || bytes.Length is 0) throw new FormatException("Respuesta de paquete vacía o excesiva.");
        byte[]? decoded = null;
        try
        {
            // Prohibiting DTDs and using no resolver stops entity expansion and external fetches.
            // The character cap matches the byte cap.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxResponseBytes };
            using (var probe = new MemoryStream(bytes, writable: false))
            {
                // The first pass only checks depth with a streaming reader, so deeply nested input
                // is refused before a tree is built. The stream is then rewound for the real load.
                using (var reader = System.Xml.XmlReader.Create(probe, settings)) while (reader.Read()) { if (reader.Depth > 16) throw new FormatException("Respuesta de paquete demasiado anidada."); }
                probe.Position = 0;
                using var secure = System.Xml.XmlReader.Create(probe, settings);
                var root = System.Xml.Linq.XDocument.Load(secure).Root;
                var soap = (System.Xml.Linq.XNamespace)"http://schemas.xmlsoap.org/soap/envelope/";
                var n = (System.Xml.Linq.XNamespace)"http://DescargaMasivaTerceros.sat.gob.mx";
                var xs = (System.Xml.Linq.XNamespace)"http://www.w3.org/2001/XMLSchema-instance";
                // The envelope must hold exactly two child elements, and those must be one Header
                // and one Body.
                if (root?.Name != soap + "Envelope" || root.Elements().Count() != 2) throw new FormatException("Sobre de paquete incompatible.");
                EnsureNoXmlText(root);
                var header = SingleElement(root, soap + "Header");
                var body = SingleElement(root, soap + "Body");
                EnsureNoXmlText(header);
                EnsureNoXmlText(body);
                if (header.Elements().Count() != 1 || body.Elements().Count() != 1) throw new FormatException("Respuesta de paquete ambigua.");

                var answer = SingleElement(header, n + "respuesta");
                // The header answer carries its data in attributes only; child elements or text
                // are refused.
                if (answer.HasElements || !string.IsNullOrWhiteSpace(answer.Value)) throw new FormatException("Cabecera de paquete incompatible.");
                var code = (string?)answer.Attribute("CodEstatus");
                var message = (string?)answer.Attribute("Mensaje");
                if (string.IsNullOrWhiteSpace(code) || code.Length > 64 || message?.Length > 2048) throw new FormatException("Código de paquete ausente o excesivo.");

                var output = SingleElement(body, n + "RespuestaDescargaMasivaTercerosSalida");
                EnsureNoXmlText(output);
                if (output.Elements().Count() != 1) throw new FormatException("Contenido de paquete ambiguo.");
                var package = SingleElement(output, n + "Paquete");
                if (package.HasElements) throw new FormatException("Contenido de paquete incompatible.");
                var nil = (string?)package.Attribute(xs + "nil");
                // Only the xs:nil spellings valid in XML Schema are accepted.
                if (nil is not (null or "true" or "1" or "false" or "0")) throw new FormatException("Indicador de paquete inválido.");
                var encoded = package.Value;
                // Any non-success code must come without a package, and the response is returned
                // carrying no bytes.
                if (code != "5000")
                {
                    if (!string.IsNullOrWhiteSpace(encoded)) throw new FormatException("Respuesta contradictoria: paquete junto a código no exitoso.");
                    return new(code, message, null);
                }
                if (nil is "true" or "1" || string.IsNullOrWhiteSpace(encoded)) throw new FormatException("Respuesta exitosa sin paquete.");
                int base64Length = 0;
                foreach (char item in encoded)
                {
                    if (item is '\t' or '\n' or '\r' or ' ') continue;
                    if (!(char.IsAsciiLetterOrDigit(item) || item is '+' or '/' or '=')) throw new FormatException("Paquete Base64 inválido.");
                    base64Length++;
                }
                // Counting Base64 characters first bounds the decode. For a 10 MiB limit this
                // allows (10485760 + 2) / 3 * 4 = 13981016 characters.
                if (base64Length > ((MaxPackageBytes + 2) / 3) * 4) throw new FormatException("Paquete supera el límite local.");
                decoded = Convert.FromBase64String(encoded);
                if (decoded.Length > MaxPackageBytes || decoded.Length is 0) throw new FormatException("Paquete vacío o excesivo.");
                var response = new SatPackageResponse(code, message, decoded);
                // Clearing the local stops the finally block from zeroing bytes that the response
                // now owns.
                decoded = null;
                return response;
            }
        }
        catch (System.Xml.XmlException) { throw new FormatException("XML de paquete no admitido."); }
        catch (FormatException) { throw new FormatException("Respuesta de paquete inválida, contradictoria o fuera de los límites locales."); }
        finally { if (decoded is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(decoded); }
    }

    internal static System.Xml.Linq.XElement SingleElement(System.Xml.Linq.XElement parent, System.Xml.Linq.XName name)
    {
        // Taking two is enough to tell none, one or several apart without listing every match.
        var matches = parent.Elements(name).Take(2).ToArray();
        if (matches.Length != 1) throw new FormatException("Respuesta de paquete incompleta o ambigua.");
        return matches[0];
    }

    internal static void EnsureNoXmlText(System.Xml.Linq.XElement element)
    {
        if (element.Nodes().OfType<System.Xml.Linq.XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) throw new FormatException("Contenido de paquete incompatible.");
    }
}
