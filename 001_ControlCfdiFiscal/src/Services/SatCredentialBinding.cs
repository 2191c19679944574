/*
 * Identifies a credential slot by RFC and the SHA-256 of the public certificate. Two bindings
 * match only when both agree.
 */
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services
{
    /// <summary>Local credential-slot identity without storing reusable key material.</summary>
    internal sealed class SatCredentialBinding
    {
        private readonly string rfc;
        private readonly string certificateHash;
        internal SatCredentialBinding(string rfc, byte[] publicCertificate)
        {
            this.rfc = rfc;
            // Keeps only an uppercase hex digest of the certificate, not its bytes.
            certificateHash = Convert.ToHexString(SHA256.HashData(publicCertificate));
        }
        /// <summary>
        /// The RFC comparison is ordinal, so case differences fail to match.
        /// </summary>
        internal bool Matches(SatCredentialBinding other) => string.Equals(rfc, other.rfc, StringComparison.Ordinal) && certificateHash == other.certificateHash;
        public override string ToString() => "Contexto local de credencial (identidad omitida)";
    }
}
