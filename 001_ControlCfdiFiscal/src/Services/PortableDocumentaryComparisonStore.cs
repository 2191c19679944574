/*
 * Writes and reads password-encrypted portable backups of a documentary comparison capture,
 * accepted only under the .cfcompb extension. Saving validates the capture and confirms that the
 * serialized JSON passes EncryptedDocumentaryComparisonStore.DeserializeValidated. It then
 * prefixes the Purpose marker, encrypts with PortableBackupCipher and moves a flushed temporary
 * file into place. Loading decrypts, checks the marker and deserializes the remainder through the
 * same validator. Plaintext buffers are zeroed after use, and the CancellationToken is checked
 * between steps.
 */
using ControlCfdiFiscal.Core;

using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Respaldos portátiles de la captura documental, cifrados con contraseña.
/// No comparten formato con expedientes .cfb ni con capturas locales .cfcomp.
/// </summary>
public sealed class PortableDocumentaryComparisonStore
{
    // Prefijo interior que identifica el contenido tras descifrar.
    private static readonly byte[] Purpose = "ControlCfdiFiscal.DocumentaryComparisonBackup.v1\n"u8.ToArray();
    /// <summary>Límite explícito del JSON de la captura.</summary>
    public const int MaxJsonBytes = 65536;

    /// <summary>
    /// The extension test runs on the path returned by LocalPath. SaveNew passes includeFile false
    /// and Load passes true.
    /// </summary>
    private static string CheckedPath(string path, bool includeFile)
    {
        var full = AccountingSourceInspector.LocalPath(path);
        if (!full.EndsWith(".cfcompb", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Usa un respaldo documental .cfcompb; no un expediente .cfb ni una captura local .cfcomp.");
        AccountingSourceInspector.RequirePlainAncestors(full, includeFile);
        return full;
    }

    public void SaveNew(string path, SavedDocumentaryComparison capture, ReadOnlySpan<char> password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EncryptedDocumentaryComparisonStore.Validate(capture);
        // Un respaldo documental nunca se sobreescribe silenciosamente.
        var destination = CheckedPath(path, false);
        // This early check gives a readable message; the final Move without overwrite still
        // refuses a file created in between.
        if (File.Exists(destination)) throw new IOException("El respaldo ya existe; elige otro nombre.");
        // plain starts null so the finally can tell whether the buffer was allocated before it zeroes
        // it.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(capture), plain = null!;
        byte[] encrypted;
        try
        {
            // The round trip through the same validator Load uses ensures that nothing Load would
            // reject gets encrypted.
            EncryptedDocumentaryComparisonStore.DeserializeValidated(json);
            plain = new byte[Purpose.Length + json.Length];
            Purpose.CopyTo(plain, 0); json.CopyTo(plain, Purpose.Length);
            cancellationToken.ThrowIfCancellationRequested();
            encrypted = PortableBackupCipher.Encrypt(plain, password);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
        cancellationToken.ThrowIfCancellationRequested();
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // ownsTemp turns true only after CreateNew succeeds, so the finally never deletes a
        // same-named file this call did not create.
        var ownsTemp = false;
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { ownsTemp = true; file.Write(encrypted); file.Flush(true); }
            // Ancestors are checked again right before the move, so a change made while the file
            // was written is still caught.
            AccountingSourceInspector.RequirePlainAncestors(destination, false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite: false);
        }
        finally { if (ownsTemp && File.Exists(temporary)) File.Delete(temporary); }
    }

    public SavedDocumentaryComparison Load(string path, ReadOnlySpan<char> password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var file = new FileStream(CheckedPath(path, true), FileMode.Open, FileAccess.Read, FileShare.Read);
        // With the 49-byte Purpose and 56 bytes allowed beyond the payload, a file must be 106 to
        // 65641 bytes long. At 105 or fewer it cannot hold the marker plus any JSON.
        if (file.Length <= 56 + Purpose.Length || file.Length > MaxJsonBytes + Purpose.Length + 56L)
            throw new InvalidDataException("Tamaño de respaldo documental incompatible.");
        var encrypted = new byte[checked((int)file.Length)];
        file.ReadExactly(encrypted);
        cancellationToken.ThrowIfCancellationRequested();
        var plain = PortableBackupCipher.Decrypt(encrypted, password);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A backup of another kind made with the same cipher and password still fails here,
            // because its prefix differs.
            if (!plain.AsSpan().StartsWith(Purpose)) throw new InvalidDataException("Este respaldo no contiene una captura documental compatible.");
            var result = EncryptedDocumentaryComparisonStore.DeserializeValidated(plain.AsMemory(Purpose.Length));
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
