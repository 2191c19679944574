/*
 * Writes and reads a password-encrypted portable copy of a rental linked-income capture. SaveNew
 * serializes the capture, checks that it deserializes again, prefixes the fixed Purpose bytes,
 * encrypts, and publishes through a uniquely named temp file that is moved into place without
 * overwriting. Load reads the whole file within size bounds, decrypts, requires the Purpose prefix
 * and deserializes the rest. Both go through CheckedPath first and re-check the ancestor folders
 * around the file I/O, and the intermediate buffers are zeroed in finally blocks.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Portable backup for materialized rental evidence/collection links; no account or promise data.</summary>
public sealed class PortableRentalLinkedIncomeStore
{
    public const string Extension = ".cfrentaselb";
    public const int MaxJsonBytes = 1_048_576;
    /// <summary>
    /// Added to Purpose.Length to form the size bounds that Load enforces before decrypting.
    /// </summary>
    private const int CipherOverhead = 56;
    /// <summary>
    /// Prefixed to the JSON before encryption and required at the start of the decrypted bytes, so
    /// a file holding other content is rejected even when the password is right; it is 46 bytes.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.RentalLinkedIncomeBackup.v1\n"u8.ToArray();

    public void SaveNew(string path, SavedRentalLinkedIncomeCapture capture, ReadOnlySpan<char> password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var local = CheckedPath(path, includeFile: false);
        if (File.Exists(local) || Directory.Exists(local))
            throw new IOException("El respaldo ya existe; elige otro nombre. No se sobrescriben respaldos.");
        byte[]? json = null, plain = null, data = null;
        try
        {
            json = EncryptedRentalLinkedIncomeStore.SerializeValidated(capture);
            _ = EncryptedRentalLinkedIncomeStore.DeserializeValidated(json); // never save a new incompatible backup
            cancellationToken.ThrowIfCancellationRequested();
            plain = new byte[Purpose.Length + json.Length]; Purpose.CopyTo(plain, 0); json.CopyTo(plain, Purpose.Length);
            data = PortableBackupCipher.Encrypt(plain, password);
            cancellationToken.ThrowIfCancellationRequested();
            // The temp file sits beside the target, and the random GUID keeps its name from
            // matching any leftover temp file.
            var temp = local + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var wrote = false;
            try
            {
                AccountingSourceInspector.RequirePlainAncestors(local, includeFile: false);
                // wrote is set before writing, so a partially written temp file is still deleted
                // by the finally.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { wrote = true; stream.Write(data); stream.Flush(flushToDisk: true); }
                // Checked again after the write so that an ancestor folder changed during the
                // write stops the move.
                AccountingSourceInspector.RequirePlainAncestors(local, includeFile: false);
                cancellationToken.ThrowIfCancellationRequested();
                // If a file appeared at the target after the existence check, the move throws;
                // after a successful move the temp file is gone and the cleanup does nothing.
                File.Move(temp, local, overwrite: false);
            }
            finally { if (wrote && File.Exists(temp)) { try { File.Delete(temp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { } } }
        }
        finally
        {
            if (json != null) CryptographicOperations.ZeroMemory(json);
            if (plain != null) CryptographicOperations.ZeroMemory(plain);
            if (data != null) CryptographicOperations.ZeroMemory(data);
        }
    }

    public SavedRentalLinkedIncomeCapture Load(string path, ReadOnlySpan<char> password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var local = CheckedPath(path, includeFile: true);
        byte[]? data = null, plain = null;
        try
        {
            using (var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var length = stream.Length;
                // With Purpose at 46 bytes and CipherOverhead at 56, a file must be larger than
                // 102 bytes and at most 1,048,678 bytes.
                if (length <= Purpose.Length + CipherOverhead || length > MaxJsonBytes + Purpose.Length + CipherOverhead)
                    throw new InvalidDataException("Tamaño de respaldo de fuentes seleccionadas incompatible.");
                cancellationToken.ThrowIfCancellationRequested();
                data = new byte[checked((int)length)];
                stream.ReadExactly(data);
                AccountingSourceInspector.RequirePlainAncestors(local, includeFile: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            plain = PortableBackupCipher.Decrypt(data, password);
            cancellationToken.ThrowIfCancellationRequested();
            if (!plain.AsSpan().StartsWith(Purpose))
                throw new InvalidDataException("Este respaldo no contiene una captura portable de fuentes seleccionadas de arrendamiento.");
            // Only the bytes after the prefix are deserialized; the slice points into plain, which
            // is zeroed only after this call returns.
            var value = EncryptedRentalLinkedIncomeStore.DeserializeValidated(plain.AsMemory(Purpose.Length));
            cancellationToken.ThrowIfCancellationRequested();
            return value;
        }
        finally
        {
            if (data != null) CryptographicOperations.ZeroMemory(data);
            if (plain != null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// SaveNew passes includeFile false because its target must not exist yet; Load passes true.
    /// </summary>
    private static string CheckedPath(string path, bool includeFile)
    {
        var local = AccountingSourceInspector.LocalPath(path);
        if (!local.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Usa un respaldo .cfrentaselb; es distinto de la captura local .cfrentasel y del papel .cfrenta.");
        AccountingSourceInspector.RequirePlainAncestors(local, includeFile);
        return local;
    }
}
