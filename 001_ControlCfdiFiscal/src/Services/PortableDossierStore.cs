/*
 * Writes and reads a password-encrypted portable backup of a whole Dossier, without the extension
 * or directory checks. SaveNew serializes the dossier and confirms it passes
 * EncryptedDossierStore.DeserializeValidated. It then prefixes the Purpose marker, encrypts with
 * PortableBackupCipher and moves a flushed temporary file into place without overwrite. Load
 * reverses these steps and reports JSON errors as InvalidDataException.
 */
using ControlCfdiFiscal.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

/// <summary>Respaldo portátil del expediente, cifrado con contraseña.</summary>
public sealed class PortableDossierStore
{
    private const int MaxPayloadBytes = 134217728;
    /// <summary>
    /// Overhead is how far the encrypted file may exceed the payload; both bounds in Load use it.
    /// </summary>
    private const long Overhead = 56L;
    private static readonly byte[] Purpose = "ControlCfdiFiscal.DossierBackup.v1\n"u8.ToArray();

    public void SaveNew(string path, Dossier dossier, ReadOnlySpan<char> password)
    {
        System.ArgumentNullException.ThrowIfNull(dossier);
        // The exists check gives a clear message early; the final Move without overwrite still
        // refuses a file that appears meanwhile.
        if (System.IO.File.Exists(path)) throw new System.IO.IOException("El respaldo ya existe; elija otro nombre.");
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(dossier);
        byte[] package = null!;
        byte[] encrypted;
        try
        {
            // Subtracting the prefix keeps the package handed to the cipher within
            // MaxPayloadBytes, so a saved file stays within the size Load accepts.
            if (json.Length > MaxPayloadBytes - Purpose.Length)
                throw new System.IO.InvalidDataException("El expediente excede el tamaño permitido.");
            ControlCfdiFiscal.Services.EncryptedDossierStore.DeserializeValidated(json);
            package = new byte[Purpose.Length + json.Length]; Purpose.CopyTo(package, 0); json.CopyTo(package, Purpose.Length);
            encrypted = ControlCfdiFiscal.Core.PortableBackupCipher.Encrypt(package, password);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); if (package is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(package); }
        var temporary = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        var ownsTemp = false;
        try
        {
            // CreateNew fails if the random name is taken, and ownsTemp is set only afterwards, so
            // the finally removes only a file this call created.
            using (var file = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            { ownsTemp = true; file.Write(encrypted); file.Flush(true); }
            System.IO.File.Move(temporary, path, overwrite: false);
        }
        finally { if (ownsTemp && System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }

    public ControlCfdiFiscal.Core.Dossier Load(string path, ReadOnlySpan<char> password)
    {
        using var file = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        // The lower bound rejects a file with no payload at all. A plaintext shorter than Purpose
        // still fails the prefix check below.
        if (file.Length <= Overhead ||
            file.Length > MaxPayloadBytes + Overhead)
            throw new System.IO.InvalidDataException("Tamaño de respaldo inválido.");
        var encrypted = new byte[checked((int)file.Length)]; file.ReadExactly(encrypted);
        var plain = ControlCfdiFiscal.Core.PortableBackupCipher.Decrypt(encrypted, password);
        try
        {
            if (!plain.AsSpan().StartsWith(Purpose)) throw new System.IO.InvalidDataException("El respaldo no contiene un expediente compatible.");
            // Only the bytes after the prefix are deserialized. A JsonException from them becomes
            // InvalidDataException without the inner exception.
            return ControlCfdiFiscal.Services.EncryptedDossierStore.DeserializeValidated(plain.AsSpan(Purpose.Length));
        }
        catch (System.Text.Json.JsonException) { throw new System.IO.InvalidDataException("El contenido del expediente no es válido."); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
    }
}
