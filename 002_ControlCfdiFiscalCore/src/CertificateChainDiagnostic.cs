/*
 * Builds an X.509 chain for an end certificate entirely offline, at a time the caller supplies.
 * Only the caller's authority certificates count as roots, and the intermediates serve only as
 * extra building material. Nothing is downloaded and revocation is not checked. Every input passes
 * through LoadStrict, which rejects empty, oversized or re-encoded input and records each loaded
 * certificate in a shared list, so the finally block disposes all of them on success or failure.
 * The result is true only when the chain builds and its last element is byte-identical to one of
 * the supplied authorities; the aggregated status flags are returned alongside.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Diagnóstico local de anclaje con raíces explícitas de una copia. El resultado no es una validación SAT,
/// no indica vigencia en Internet ni autoriza upload.
/// </summary>
public static class CertificateChainDiagnostic
{
    public static CertificateChainAssessment Evaluate(
        byte[] certificateDer,
        IReadOnlyList<byte[]> authorities,
        IReadOnlyList<byte[]> intermediates,
        DateTimeOffset evaluatedAt)
    {
        ArgumentNullException.ThrowIfNull(authorities);
        ArgumentNullException.ThrowIfNull(intermediates);
        // Between 1 and 8 authorities and at most 8 intermediates are accepted. For example, 9
        // intermediates throw ArgumentException before any certificate is loaded.
        if (authorities.Count is < 1 or > 8 || intermediates.Count > 8) throw new ArgumentException("Se requieren de 1 a 8 autoridades y hasta 8 intermediarios.");
        var owned = new List<X509Certificate2>();
        try
        {
            using var chain = new X509Chain();
            var policy = chain.ChainPolicy;
            // CustomRootTrust ignores the machine trust store, so only certificates added to
            // CustomTrustStore can anchor the chain.
            policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            policy.DisableCertificateDownloads = true;
            policy.RevocationMode = X509RevocationMode.NoCheck;
            policy.VerificationFlags = X509VerificationFlags.NoFlag;
            policy.VerificationTime = evaluatedAt.UtcDateTime;
            var certificate = LoadStrict(certificateDer, owned);
            // The end certificate is rejected if any of its basic constraints extensions sets the
            // CA flag.
            if (certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority)) throw new FormatException("El certificado final no debe ser una autoridad.");
            foreach (var der in authorities)
            {
                var root = LoadStrict(der, owned);
                var constraints = root.Extensions.OfType<X509BasicConstraintsExtension>().ToArray();
                // Each authority needs exactly one basic constraints extension, and it must have
                // the CA flag set. A missing extension and a duplicated one both throw.
                if (constraints.Length != 1 || !constraints[0].CertificateAuthority) throw new FormatException("La autoridad no declara restricciones de CA.");
                policy.CustomTrustStore.Add(root);
            }
            foreach (var der in intermediates) policy.ExtraStore.Add(LoadStrict(der, owned));
            var chained = chain.Build(certificate);
            // ORs together every status entry, starting from NoError. When ChainStatus is empty,
            // the result is NoError.
            var flags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (flags, item) => flags | item.Status);
            // A chain of one element is never counted as rooted. The raw-byte comparison makes
            // sure the anchor is one of the supplied authorities.
            var rooted = chain.ChainElements.Count > 1 && policy.CustomTrustStore.Cast<X509Certificate2>().Any(root =>
                root.RawData.AsSpan().SequenceEqual(chain.ChainElements[^1].Certificate.RawData));
            return new(chained && rooted, flags, evaluatedAt.ToUniversalTime());
        }
        catch (CryptographicException)
        {
            // Only CryptographicException is wrapped. FormatException from LoadStrict passes
            // through unchanged, and the finally block runs in both cases.
            throw new FormatException("No fue posible evaluar el certificado localmente.");
        }
        finally
        {
            foreach (var certificate in owned) certificate.Dispose();
        }
    }

    private static X509Certificate2 LoadStrict(byte[] bytes, List<X509Certificate2> owned)
    {
        if (bytes == null || bytes.Length is 0 or > 32_768) throw new FormatException("Tamaño de certificado no admitido.");
        // Copies the input so later changes to the caller's array cannot affect the comparison
        // below.
        var copy = bytes.ToArray();
        var certificate = X509CertificateLoader.LoadCertificate(copy);
        owned.Add(certificate);
        // The certificate is already in owned at this point, so it is still disposed when this
        // check throws. Input whose bytes differ from the parsed encoding, such as DER followed by
        // trailing bytes, is refused.
        if (!copy.AsSpan().SequenceEqual(certificate.RawData)) throw new FormatException("Se requiere un certificado DER sin contenido adicional.");
        return certificate;
    }
}
