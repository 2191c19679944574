/*
 * Confirms offline that a certificate and its encrypted private key form a pair and that the
 * certificate matches the expected RFC. The steps run in order: extension check, RFC match, then
 * key read and load with the password, so a mismatched certificate never causes the key file to be
 * read. Success means only that LocalRsaCredential.Load did not throw; the fixed text spells out
 * what was not verified. Failures are rethrown as InvalidDataException with a user-facing message,
 * and both file buffers are zeroed whatever happens.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public static class LocalCredentialCheck
{
    public const string Success =
        "Correspondencia local comprobada: la llave corresponde al certificado y coincide el RFC capturado. El certificado está dentro de su intervalo de fechas.\n" +
        "Tipo e.firma/CSD: NO VERIFICADO. Cadena SAT: NO EVALUADA. Revocación: NO CONSULTADA.\n" +
        "No se firmó ni envió ninguna solicitud, no se inició sesión y no se guardó la contraseña ni la llave.";

    public static string Check(string certificatePath, string keyPath, string expectedRfc, SecureString password, DateTimeOffset now)
    {
        byte[]? certificate = null, key = null;
        try
        {
            if (!string.Equals(Path.GetExtension(certificatePath), ".cer", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetExtension(keyPath), ".key", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Selecciona un certificado .cer y una llave cifrada .key.");
            certificate = Read(certificatePath);
            if (!CertificateRfcIdentity.MatchesDownloadRfc(certificate, expectedRfc))
                throw new InvalidDataException("No se confirmó la coincidencia de RFC. No se abrió la llave.");
            key = Read(keyPath);
            return TransientPassword.Use(password, chars =>
            {
                // The loaded credential is disposed right away; it is opened only to prove the
                // pair and password work.
                using var local = LocalRsaCredential.Load(certificate, key, chars, now);
                return Success;
            });
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("No se pudo leer un archivo. Comprueba su existencia, permisos y que no esté bloqueado por otro programa.");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException or ObjectDisposedException)
        {
            throw new InvalidDataException("No se pudo comprobar el par. Revisa contraseña, correspondencia de archivos, fechas y formato compatible. Este resultado no significa que el SAT haya revocado la firma.");
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (certificate is not null) CryptographicOperations.ZeroMemory(certificate);
        }
    }

    /// <summary>
    /// Accepts files from 1 byte to 32 KiB, which also keeps the int cast in range; a failed read
    /// zeroes the partly filled buffer before rethrowing.
    /// </summary>
    private static byte[] Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is 0 or > 32 * 1024) throw new InvalidDataException("Archivo vacío o superior al límite local de 32 KiB.");
        var value = new byte[checked((int)stream.Length)];
        try
        {
            stream.ReadExactly(value);
            return value;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(value);
            throw;
        }
    }
}
