/*
 * Builds and holds a signed SOAP authentication request for the SAT download service, and judges
 * the timing of the token that comes back. Create first checks that the certificate carries the
 * expected RFC and covers a five-minute interval. It then builds a WS-Security header with a
 * Timestamp and a BinarySecurityToken, signs only the Timestamp, and keeps the UTF-8 bytes
 * together with the RFC and certificate binding. Those bytes are handed out only as copies and are
 * zeroed on Dispose. SatAuthenticationWindow checks a returned token against the local send and
 * receive times and gives back either a failure code or a usable window.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed class SatAuthenticationEnvelope : IDisposable
{
    public const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string Utility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    public const string Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    public const string X509Type = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    public const string Base64Type = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
    public const string SoapAction = "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica";
    public static Uri Endpoint { get; } = new("https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc");

    private byte[]? bytes;
    private readonly DateTimeOffset created;
    private readonly DateTimeOffset expires;
    private readonly SatCredentialBinding binding;
    /// <summary>
    /// Only Create calls this, so every instance starts with bytes that were signed against the
    /// given created and expires values.
    /// </summary>
    private SatAuthenticationEnvelope(byte[] bytes, DateTimeOffset created, DateTimeOffset expires, SatCredentialBinding binding)
    { this.bytes = bytes; this.created = created; this.expires = expires; this.binding = binding; }
    /// <summary>
    /// Throws once Dispose has cleared the bytes, so a disposed envelope cannot supply a binding.
    /// </summary>
    internal SatCredentialBinding CaptureBinding()
    { System.ObjectDisposedException.ThrowIf(bytes is null, this); return binding; }
    /// <summary>
    /// The window is half-open: true from created up to, but not including, expires, and always
    /// false after Dispose.
    /// </summary>
    public bool IsWithinSendWindow(DateTimeOffset now) => bytes is not null && now >= created && now < expires;
    /// <summary>
    /// Returns a fresh clone each call, so zeroing the internal array in Dispose does not reach a
    /// copy already handed to the transport.
    /// </summary>
    public byte[] CopyForTransport()
    { if (bytes is not null) return (byte[])bytes.Clone(); throw new ObjectDisposedException(nameof(SatAuthenticationEnvelope)); }
    /// <summary>
    /// Can be called more than once; the array is wiped before the reference is dropped.
    /// </summary>
    public void Dispose()
    { if (bytes is not null) CryptographicOperations.ZeroMemory(bytes); bytes = null; }
    public override string ToString() => "Mensaje de autenticación firmado localmente, no enviado (contenido omitido)";

    public static SatAuthenticationEnvelope Create(LocalRsaCredential credential, string expectedRfc, DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(credential);
        byte[] certificateBytes = credential.CopyPublicCertificate();
        if (!CertificateRfcIdentity.MatchesDownloadRfc(certificateBytes, expectedRfc))
            throw new FormatException("No se pudo confirmar coincidencia del RFC en el certificado.");
        using var certificate = X509CertificateLoader.LoadCertificate(certificateBytes);
        // Truncates to whole milliseconds so the stored value equals the Created text written with
        // ".fff"; 12:00:00.1234567 becomes 12:00:00.123.
        var created = DateTimeOffset.FromUnixTimeMilliseconds(createdAt.ToUnixTimeMilliseconds());
        var expires = created.AddMinutes(5);
        // The whole interval from created to created plus five minutes must lie inside the
        // certificate's NotBefore to NotAfter range, both compared in UTC.
        if (created.UtcDateTime < certificate.NotBefore.ToUniversalTime() || expires.UtcDateTime > certificate.NotAfter.ToUniversalTime())
            throw new FormatException("El intervalo de autenticación queda fuera de la vigencia del certificado.");

        // XmlResolver is null so no external entity or DTD is fetched while the document is built
        // and signed.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        var envelope = document.CreateElement("s", "Envelope", Soap);
        document.AppendChild(envelope);
        envelope.SetAttribute("xmlns:u", Utility);
        var header = Element(envelope, "s", "Header", Soap);
        var security = Element(header, "o", "Security", Security);
        Attribute(security, "s", "mustUnderstand", Soap, "1");
        var timestamp = Element(security, "u", "Timestamp", Utility);
        // A fresh Id for each envelope; the signature Reference below points at it as "#TS-…".
        string timestampId = "TS-" + Guid.NewGuid().ToString("N");
        Attribute(timestamp, "u", "Id", Utility, timestampId);
        Element(timestamp, "u", "Created", Utility, created.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        Element(timestamp, "u", "Expires", Utility, expires.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        // The token text is the Base64 of the same certificate bytes whose RFC was checked above.
        var token = Element(security, "o", "BinarySecurityToken", Security, Convert.ToBase64String(certificateBytes));
        string tokenId = "X509-" + Guid.NewGuid().ToString("N");
        Attribute(token, "u", "Id", Utility, tokenId);
        token.SetAttribute("ValueType", X509Type);
        token.SetAttribute("EncodingType", Base64Type);
        var body = Element(envelope, "s", "Body", Soap);
        Element(body, "", "Autentica", "http://DescargaMasivaTerceros.gob.mx");

        // SignedXml cannot resolve the Timestamp Id itself; provide only that element without resolving external data.
        var signed = new TimestampSignature(document, timestamp, timestampId) { SigningKey = credential.SigningKey, Resolver = null };
        // The signature uses exclusive C14N for SignedInfo, RSA-SHA1 as the signature method, and
        // one SHA-1 Reference to the Timestamp with its own exclusive C14N transform.
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
        var reference = new Reference("#" + timestampId) { DigestMethod = SignedXml.XmlDsigSHA1Url };
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);
        // The SecurityTokenReference is built outside the tree and is only wrapped in KeyInfo, so
        // it refers to the token by "#" plus tokenId instead of embedding the certificate again.
        var strRoot = document.CreateElement("o", "SecurityTokenReference", Security);
        var strReference = Element(strRoot, "o", "Reference", Security);
        strReference.SetAttribute("ValueType", X509Type);
        strReference.SetAttribute("URI", "#" + tokenId);
        signed.KeyInfo = new KeyInfo();
        signed.KeyInfo.AddClause(new KeyInfoNode(strRoot));
        // ComputeSignature finds the referenced Timestamp through the GetIdElement override below.
        signed.ComputeSignature();
        // The Signature element is appended after the Timestamp and the token, inside the Security
        // header.
        security.AppendChild(document.ImportNode(signed.GetXml(), true));
        return new SatAuthenticationEnvelope(Encoding.UTF8.GetBytes(document.OuterXml), created, expires,
            new SatCredentialBinding(expectedRfc, certificateBytes));
    }

    /// <summary>
    /// Creates a namespaced child and sets its text only when text is given; an empty prefix, as
    /// used for Autentica, makes the namespace the default one.
    /// </summary>
    private static XmlElement Element(XmlElement parent, string prefix, string name, string ns, string? text = null)
    {
        var element = parent.OwnerDocument!.CreateElement(prefix, name, ns);
        if (text is not null) element.InnerText = text;
        parent.AppendChild(element);
        return element;
    }

    private static void Attribute(XmlElement element, string prefix, string name, string ns, string value)
    {
        var attribute = element.OwnerDocument!.CreateAttribute(prefix, name, ns);
        attribute.Value = value;
        element.Attributes.Append(attribute);
    }

    /// <summary>
    /// Resolves exactly one Id, and only within the document being signed; any other Id or document
    /// yields null, so no other element can be referenced.
    /// </summary>
    private sealed class TimestampSignature(XmlDocument owner, XmlElement timestamp, string id) : SignedXml(owner)
    {
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
            => ReferenceEquals(document, owner) && idValue == id ? timestamp : null;
    }
}

/// <summary>
/// Holds when a received token was accepted and how long it may be used.
/// </summary>
internal sealed class SatAuthenticationWindow
{
    /// <summary>
    /// A token may claim a creation time at most 60 seconds after the local receive time.
    /// </summary>
    internal static readonly TimeSpan MaximumFutureCreated = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan MinimumRemaining = TimeSpan.FromSeconds(5);
    private readonly DateTimeOffset receivedAt;
    private readonly DateTimeOffset? usableUntil;
    private SatAuthenticationWindow(DateTimeOffset receivedAt, DateTimeOffset? usableUntil)
    { this.receivedAt = receivedAt; this.usableUntil = usableUntil; }

    /// <summary>
    /// Returns null and a window on success, or a failure code with window left null. Example:
    /// started 10:00:00, received 10:00:02, created 10:00:10, expires 10:05:10. The token is 8 s
    /// ahead, which is within 60 s, and the usable end is 10:05:10 − 8 s − 2 s = 10:05:00. That
    /// leaves 298 s, more than the 5 s minimum.
    /// </summary>
    internal static string? Read(SatAuthenticationToken token, DateTimeOffset started, DateTimeOffset received,
        out SatAuthenticationWindow? window)
    {
        window = null;
        // A receive time earlier than the start time means the local clock moved backwards.
        if (received < started) return "MENSAJE_FUERA_DE_VIGENCIA";
        DateTimeOffset? expires = token.ExpiresUtc;
        if (token.CreatedUtc is { } issued && issued - received > MaximumFutureCreated)
            return "AUTENTICACION_RESPUESTA_ADELANTADA";
        if (token.ExpiresUtc is { } expired && expired <= received) return "AUTENTICACION_RESPUESTA_EXPIRADA";
        // The skew is subtracted only when the token claims to be created after it arrived,
        // together with the time the round trip took.
        if (token.ExpiresUtc is { } validUntil && token.CreatedUtc is { } issuedUtc && issuedUtc > received)
            expires = validUntil - (issuedUtc - received) - (received - started);
        // Without an expiry there is no remaining-time check, and the window has no end.
        if (expires is { } usable && usable - received <= MinimumRemaining)
            return "AUTENTICACION_VIGENCIA_INSUFICIENTE";
        window = new SatAuthenticationWindow(received, expires);
        return null;
    }

    /// <summary>
    /// While preparing, the window only needs time left; at other times it needs more than
    /// MinimumRemaining. A window without an end holds from receivedAt onwards.
    /// </summary>
    internal bool Contains(DateTimeOffset now, bool preparing) => now >= receivedAt
        && (usableUntil is not { } until || until - now > (preparing ? TimeSpan.Zero : MinimumRemaining));
    internal static bool CanRefreshBeforeSend(string? failure) =>
        failure is "MENSAJE_FUERA_DE_VIGENCIA" or "AUTENTICACION_FUERA_DE_VIGENCIA"
            or "AUTENTICACION_RESPUESTA_ADELANTADA" or "AUTENTICACION_RESPUESTA_EXPIRADA"
            or "AUTENTICACION_VIGENCIA_INSUFICIENTE";
}
