/*
 * Builds a signed SOAP request for SAT mass download operations and holds its bytes for a short
 * local window. CreateBody accepts only one known body shape, and it requires the certificate's
 * RFC to match the requester and the signing time to fall within the certificate's validity. It
 * then rebuilds the body, adds an XML-DSig signature using exclusive canonicalization and
 * RSA-SHA1, and wraps the result in a SOAP envelope. The operation name selects the endpoint and
 * SOAP action. Copies are handed out only while the window holds and, for package downloads, while
 * the captured verification is still current; Dispose zeroes the bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class ExperimentalVerificationSignature : IDisposable
{
    /// <summary>
    /// Set to null by Dispose; every member that reads it treats null as disposed.
    /// </summary>
    private byte[]? bytes;
    /// <summary>
    /// Set only by CreatePackage. When present, each copy rechecks that the verification it came
    /// from is still current.
    /// </summary>
    private SatPackageDownloadContext? packageContext;
    private SatVerificationHistory? packageHistory;
    private readonly DateTimeOffset preparedAt;
    private readonly DateTimeOffset prepareUntil;
    private readonly SatCredentialBinding binding;
    internal Uri Endpoint { get; }
    internal string SoapAction { get; }

    /// <summary>
    /// The operation name picks the endpoint and SOAP action: verification, the three request
    /// variants (one endpoint, with the name appended to the action), or package download. Any
    /// other name throws NotSupportedException.
    /// </summary>
    private ExperimentalVerificationSignature(byte[] bytes, string operation, DateTimeOffset at, DateTimeOffset certificateUntil,
        SatCredentialBinding binding)
    {
        this.bytes = bytes;
        preparedAt = at;
        this.binding = binding;
        // The window ends five minutes after signing or at certificate expiry, whichever comes
        // first. For example, signed at 10:00 with a certificate ending 10:03 gives 10:03;
        // otherwise it gives 10:05.
        prepareUntil = at.AddMinutes(5) < certificateUntil ? at.AddMinutes(5) : certificateUntil;
        (Endpoint, SoapAction) = operation switch
        {
            "VerificaSolicitudDescarga" => (SatVerificationRequest.Endpoint, "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga"),
            "SolicitaDescargaEmitidos" or "SolicitaDescargaRecibidos" or "SolicitaDescargaFolio" => (SatMassDownloadRequest.Endpoint, "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/" + operation),
            "PeticionDescargaMasivaTercerosEntrada" => (new Uri("https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc"), "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar"),
            _ => throw new NotSupportedException("Operación experimental no admitida.")
        };
    }

    /// <summary>
    /// Fails unless the window holds, then returns a fresh copy; CopyForInspection on its own skips
    /// the window check.
    /// </summary>
    internal byte[] CopyForPreparation(DateTimeOffset now)
    {
        EnsurePreparationCurrent(now);
        return CopyForInspection();
    }

    /// <summary>
    /// Confirms that the RFC and certificate used for signing match the credentials used for
    /// authentication.
    /// </summary>
    internal void EnsureBinding(SatCredentialBinding expected)
    {
        ObjectDisposedException.ThrowIf(bytes is null, this);
        if (!binding.Matches(expected))
            throw new InvalidOperationException("La autenticación y la firma corresponden a credenciales distintas.");
    }

    internal void EnsurePreparationCurrent(DateTimeOffset now)
    {
        ObjectDisposedException.ThrowIf(bytes is null, this);
        // The range is half-open: a time equal to prepareUntil is already outside, and a clock
        // earlier than the signing time is also rejected.
        if (now < preparedAt || now >= prepareUntil)
            throw new InvalidOperationException("La firma está fuera de la ventana local de preparación. Genere una firma nueva.");
        packageContext?.EnsureCurrent(packageHistory!);
    }

    /// <summary>Copia exacta, contenido sensible y nunca enviado ni validado por el SAT.</summary>
    public byte[] CopyForInspection()
    {
        ObjectDisposedException.ThrowIf(bytes is null, this);
        packageContext?.EnsureCurrent(packageHistory!);
        // Returns a clone, so callers cannot alter or zero the held buffer.
        return (byte[])bytes!.Clone();
    }

    public bool SatAcceptanceVerified => false;
    public override string ToString() => "Firma experimental local; no enviada ni validada por SAT (contenido omitido)";

    public void Dispose()
    {
        // Zeroes the buffer before dropping it; repeated calls do nothing more because bytes is
        // then null.
        if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        bytes = null;
        packageContext = null;
        packageHistory = null;
    }

    internal static ExperimentalVerificationSignature Create(SatVerificationRequest request, LocalRsaCredential credential, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credential);
        return CreateBody(request.CreateUnsignedBody(), credential, at);
    }

    internal static ExperimentalVerificationSignature CreateMassRequest(SatMassDownloadRequest request, LocalRsaCredential credential, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credential);
        return CreateBody(request.CreateUnsignedBody(), credential, at);
    }

    private static ExperimentalVerificationSignature CreateBody(XElement body, LocalRsaCredential credential, DateTimeOffset at)
    {
        XNamespace D = "http://DescargaMasivaTerceros.sat.gob.mx";
        // Package downloads carry their attributes on peticionDescarga; every other operation
        // carries them on solicitud.
        var payload = body.Name.LocalName == "PeticionDescargaMasivaTercerosEntrada" ? "peticionDescarga" : "solicitud";
        // Accepts only a body in the SAT namespace with a known operation name and exactly one
        // payload child of the expected name. That child must have no child elements, no text and
        // only unqualified attributes, since only those attributes are copied into the signed XML.
        if (body.Name.Namespace != D ||
            body.Name.LocalName is not ("VerificaSolicitudDescarga" or "SolicitaDescargaEmitidos" or "SolicitaDescargaRecibidos"
                or "SolicitaDescargaFolio" or "PeticionDescargaMasivaTercerosEntrada") ||
            body.Elements().Count() != 1 ||
            body.Elements().Single().Name != D + payload || body.Elements().Single().HasElements ||
            !string.IsNullOrWhiteSpace(body.Elements().Single().Value) ||
            body.Elements().Single().Attributes().Any(a => a.Name.Namespace != XNamespace.None))
            throw new NotSupportedException("Estructura de solicitud no admitida por el firmador experimental.");
        var rfc = (string)body.Elements().Single().Attribute("RfcSolicitante")!;
        var certificateBytes = credential.CopyPublicCertificate();
        // Refuses to sign when the certificate's download RFC differs from the requester RFC.
        if (!CertificateRfcIdentity.MatchesDownloadRfc(certificateBytes, rfc))
            throw new FormatException("El RFC de descarga del certificado no coincide; no se firma.");
        using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificateBytes);
        // Rejects a default timestamp, or one outside the certificate's NotBefore to NotAfter
        // range compared in UTC.
        if (at == default || at.UtcDateTime < certificate.NotBefore.ToUniversalTime() || at.UtcDateTime > certificate.NotAfter.ToUniversalTime())
            throw new FormatException("La fecha de firma está fuera de la vigencia del certificado.");

        // The resolver is null, so nothing external is loaded while the document is built.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        var request = doc.CreateElement("des", body.Name.LocalName, "http://DescargaMasivaTerceros.sat.gob.mx");
        request.SetAttribute("xmlns:des", "http://DescargaMasivaTerceros.sat.gob.mx");
        doc.AppendChild(request);
        var operation = doc.CreateElement("des", payload, "http://DescargaMasivaTerceros.sat.gob.mx");
        request.AppendChild(operation);
        // Attributes are copied in ordinal order of local name, so the same input always produces
        // the same serialized element.
        foreach (var attribute in body.Elements().Single().Attributes().OrderBy(a => a.Name.LocalName, StringComparer.Ordinal))
            operation.SetAttribute(attribute.Name.LocalName, attribute.Value);
        // Hashed before the Signature element is appended below, so the digest covers the request
        // without the signature.
        var digest = Convert.ToBase64String(SHA1.HashData(Canonical(request)));
        var signed = doc.CreateElement("Signature", SignedXml.XmlDsigNamespaceUrl);
        signed.SetAttribute("xmlns", SignedXml.XmlDsigNamespaceUrl);
        var info = El(signed, "SignedInfo");
        El(info, "CanonicalizationMethod").SetAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
        El(info, "SignatureMethod").SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#rsa-sha1");
        var reference = El(info, "Reference");
        // An empty URI refers to the document that holds the signature.
        reference.SetAttribute("URI", "");
        El(El(reference, "Transforms"), "Transform").SetAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
        El(reference, "DigestMethod").SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#sha1");
        El(reference, "DigestValue", digest);
        // Signs the canonical SignedInfo, which already contains the digest, using RSA with SHA-1
        // and PKCS#1 v1.5 padding.
        El(signed, "SignatureValue", Convert.ToBase64String(credential.SigningKey.SignData(Canonical(info), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1)));
        var data = El(El(signed, "KeyInfo"), "X509Data");
        var issuer = El(data, "X509IssuerSerial");
        El(issuer, "X509IssuerName", certificate.Issuer);
        // GetSerialNumber returns little-endian bytes; reading them as unsigned stops a high top
        // bit from making the decimal serial negative.
        El(issuer, "X509SerialNumber", new System.Numerics.BigInteger(certificate.GetSerialNumber(), true).ToString(System.Globalization.CultureInfo.InvariantCulture));
        El(data, "X509Certificate", Convert.ToBase64String(certificateBytes));
        // Appended only after both the digest and the signature value were computed.
        operation.AppendChild(signed);

        // The signed request is imported into a separate SOAP document with an empty header, and
        // its UTF-8 serialization becomes the held bytes.
        var soap = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        var envelope = soap.CreateElement("s", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
        soap.AppendChild(envelope);
        envelope.SetAttribute("xmlns:des", "http://DescargaMasivaTerceros.sat.gob.mx");
        envelope.SetAttribute("xmlns:xd", SignedXml.XmlDsigNamespaceUrl);
        envelope.AppendChild(soap.CreateElement("s", "Header", envelope.NamespaceURI));
        var soapBody = soap.CreateElement("s", "Body", envelope.NamespaceURI);
        envelope.AppendChild(soapBody);
        soapBody.AppendChild(soap.ImportNode(request, true));
        // The binding records the RFC and certificate used, so EnsureBinding can compare them
        // later.
        return new(Encoding.UTF8.GetBytes(soap.OuterXml), body.Name.LocalName, at, new DateTimeOffset(certificate.NotAfter.ToUniversalTime()),
            new SatCredentialBinding(rfc, certificateBytes));
    }

    internal static ExperimentalVerificationSignature CreatePackage(SatPackageDownloadContext context,
        SatVerificationHistory history, LocalRsaCredential credential, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(credential);
        // Checked both before and after signing, so a context that stops being current meanwhile
        // does not yield a usable signature.
        context.EnsureCurrent(history);
        // The signing time cannot come before the completion of the verification that produced the
        // package.
        if (at < context.VerificationCompletedUtc)
            throw new ArgumentException("La firma no puede preceder a la verificación capturada.", nameof(at));
        XNamespace D = "http://DescargaMasivaTerceros.sat.gob.mx";
        var body = new XElement(D + "PeticionDescargaMasivaTercerosEntrada",
            new XElement(D + "peticionDescarga",
                new XAttribute("IdPaquete", context.PackageId), new XAttribute("RfcSolicitante", context.RequesterRfc)));
        var signature = CreateBody(body, credential, at);
        try
        {
            context.EnsureCurrent(history);
            signature.packageContext = context;
            signature.packageHistory = history;
            return signature;
        }
        catch
        {
            // Zeroes the new signature's bytes before the exception propagates.
            signature.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reloads the element as its own document so exclusive canonicalization treats it as the root,
    /// and returns the bytes that are hashed or signed above.
    /// </summary>
    private static byte[] Canonical(XmlElement node)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        doc.LoadXml(node.OuterXml);
        var transform = new XmlDsigExcC14NTransform();
        transform.LoadInput(doc);
        using var output = (Stream)transform.GetOutput(typeof(Stream));
        using var copy = new MemoryStream();
        output.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Creates a child element in the XML-DSig namespace within the parent's document, with
    /// optional text.
    /// </summary>
    private static XmlElement El(XmlElement parent, string name, string? text = null)
    {
        var doc = parent.OwnerDocument!;
        var e = doc.CreateElement(name, SignedXml.XmlDsigNamespaceUrl);
        if (text is not null) e.InnerText = text;
        parent.AppendChild(e);
        return e;
    }
}
