/*
 * Produces a Spanish text summary of a single public X.509 certificate without reading any private
 * key. The input is size-checked, copied once, and that copy is used for parsing, the DER check,
 * RFC comparison and hashing. The RFC match result and the validity window against the supplied
 * clock become fixed report lines. Parse failures surface as InvalidDataException rather than
 * CryptographicException.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public static class PublicCertificatePreview
{
    public static string Describe(byte[]? bytes, string expectedRfc, DateTimeOffset now)
    {
        // Null, empty and anything over 32768 bytes are rejected before parsing.
        if (bytes is null || bytes.Length is < 1 or > 32768)
            throw new InvalidDataException("Tamaño de certificado no admitido.");

        // A private copy keeps parsing, comparison and hashing on the same bytes even if the
        // caller's array changes afterwards.
        var copy = bytes.ToArray();
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(copy);
            // RawData is the DER encoding of the loaded certificate, so input that differs from
            // it, such as PEM text or bytes with extra content, is rejected even though it loaded.
            if (!copy.AsSpan().SequenceEqual(certificate.RawData))
                throw new InvalidDataException("Selecciona un único certificado público DER (.cer), no una llave privada ni un contenedor.");
            var match = CertificateRfcIdentity.CompareCertificate(copy, expectedRfc);
            // Only the composite company/representative case asks MatchesDownloadRfc which RFC
            // applies; any other enum value falls to the review message.
            var relation = match switch
            {
                CertificateRfcMatch.Coincide => "Coincidencia textual de RFC; no acredita identidad ni autorización.",
                CertificateRfcMatch.Distinto => "El RFC del certificado no coincide con el capturado.",
                CertificateRfcMatch.CompuestoRequiereValidacion =>
                    CertificateRfcIdentity.MatchesDownloadRfc(copy, expectedRfc)
                        ? "Formato empresa / representante: el RFC capturado coincide con el de la empresa para descarga piloto; no acredita representación legal."
                        : "Formato empresa / representante: el RFC capturado no corresponde a la empresa; no se habilita para descarga.",
                _ => "RFC ausente, ambiguo o formato no compatible; requiere revisión."
            };
            // NotBefore and NotAfter are DateTime values; converting to UTC first gives
            // offset-zero values, so the comparisons and the printed "UTC" times agree.
            var notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime());
            var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
            // Both ends are inclusive: now equal to notAfter still reports the date as inside the
            // interval.
            var timeState = now < notBefore ? "Aún no inicia su vigencia."
                : now > notAfter ? "Intervalo de vigencia vencido."
                : "Fecha dentro del intervalo; no implica que esté activo ante SAT.";
            return "Revisión local del certificado público\n"
                + relation + "\n" + timeState + "\n"
                + $"Serie X.509 (hexadecimal): {certificate.SerialNumber}\n"
                + $"SHA-256 del archivo DER: {Convert.ToHexString(SHA256.HashData(copy))}\n"
                + "La serie hexadecimal no es necesariamente el número decimal mostrado por SAT. Comparar el archivo por SHA-256; la coincidencia no acredita vigencia ni autorización.\n"
                + $"Desde {notBefore:yyyy-MM-dd HH:mm:ss} UTC hasta {notAfter:yyyy-MM-dd HH:mm:ss} UTC.\n"
                + "Tipo e.firma/CSD: NO VERIFICADO. Cadena de confianza SAT: NO VERIFICADA. Revocación: NO CONSULTADA.\nNo se leyó llave privada, no se comprobó correspondencia con una llave y no se inició sesión ni se envió información al SAT.";
        }
        catch (CryptographicException)
        {
            // The InvalidDataException from the DER check is not caught here; only parse failures
            // are translated.
            throw new InvalidDataException("No se pudo leer un certificado público compatible. No selecciones archivos .key ni introduzcas contraseñas.");
        }
    }
}
