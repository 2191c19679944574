/*
 * Loads a DER certificate and a password-encrypted PKCS#8 RSA key into a disposable credential.
 * Before accepting them it checks sizes, the key policy, validity at a given instant, key usage,
 * non-CA status and key size, and that the private key's public half matches the certificate.
 * Dispose releases both objects and nulls them, after which the accessors throw
 * ObjectDisposedException.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlCfdiFiscal.Core;

public sealed class LocalRsaCredential : IDisposable
{
    private RSA? key;
    private X509Certificate2? certificate;
    private LocalRsaCredential(RSA key, X509Certificate2 certificate) { this.key = key; this.certificate = certificate; }
    internal RSA SigningKey => key ?? throw new ObjectDisposedException(nameof(LocalRsaCredential));
    public byte[] CopyPublicCertificate() => certificate?.RawData ?? throw new ObjectDisposedException(nameof(LocalRsaCredential));
    /// <summary>
    /// ToString exposes no key or certificate content.
    /// </summary>
    public override string ToString() => "Material criptográfico local (contenido omitido; no validado por SAT)";
    public void Dispose() { key?.Dispose(); key = null; certificate?.Dispose(); certificate = null; }

    public static LocalRsaCredential Load(ReadOnlySpan<byte> certificateDer, ReadOnlySpan<byte> encryptedPkcs8, ReadOnlySpan<char> password, DateTimeOffset checkedAt)
    {
        if (certificateDer.Length is 0 or > 32 * 1024 || encryptedPkcs8.Length is 0 or > 32 * 1024 || password.Length is 0 or > 1024) throw new FormatException("Tamaño o contraseña no admitidos.");
        byte[] encrypted = encryptedPkcs8.ToArray();
        X509Certificate2? cert = null; RSA? rsa = null;
        try
        {
            EncryptedKeyPolicy.Validate(encrypted);
            cert = X509CertificateLoader.LoadCertificate(certificateDer);
            // Comparing the input with RawData rejects trailing bytes and any encoding the loader
            // accepts that is not the exact DER form.
            if (!certificateDer.SequenceEqual(cert.RawData)) throw new FormatException("Se requiere un único certificado DER sin contenido adicional.");
            DateTime now = checkedAt.UtcDateTime;
            // Validity is judged at checkedAt in UTC, not at the current clock.
            if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime()) throw new FormatException("El certificado está fuera de su intervalo de vigencia.");
            X509KeyUsageExtension[] usages = [.. cert.Extensions.OfType<X509KeyUsageExtension>()];
            // Exactly one key usage extension is required, and it must include digital signature.
            if (usages.Length != 1 || !usages[0].KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature)) throw new FormatException("El certificado no declara uso de firma digital.");
            if (cert.Extensions.OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority)) throw new FormatException("No se admite un certificado de autoridad.");
            using RSA? publicKey = cert.GetRSAPublicKey();
            if (publicKey is null || publicKey.KeySize is < 2048 or > 8192) throw new FormatException("Se requiere un certificado RSA de tamaño admitido.");
            rsa = RSA.Create();
            rsa.ImportEncryptedPkcs8PrivateKey(password, encrypted, out int read);
            // The key must consume the whole buffer, so appended data is rejected.
            if (read != encrypted.Length) throw new FormatException("La llave contiene datos adicionales.");
            // Modulus and exponent are compared with FixedTimeEquals to prove the key pair
            // matches.
            RSAParameters a = rsa.ExportParameters(false), p = publicKey.ExportParameters(false);
            if (a.Modulus == null || p.Modulus == null || a.Exponent == null || p.Exponent == null ||
                !CryptographicOperations.FixedTimeEquals(a.Modulus, p.Modulus) || !CryptographicOperations.FixedTimeEquals(a.Exponent, p.Exponent))
                throw new FormatException("La llave privada no corresponde al certificado.");
            // Nulling the locals passes ownership to the result, so the finally block does not
            // dispose them.
            var result = new LocalRsaCredential(rsa, cert); rsa = null; cert = null; return result;
        }
        catch (CryptographicException) { throw new FormatException("No fue posible abrir el material criptográfico: revise formato y contraseña."); }
        finally { rsa?.Dispose(); cert?.Dispose(); CryptographicOperations.ZeroMemory(encrypted); }
    }
}
