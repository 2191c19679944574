/*
 * Saves a SAT package as a new, unencrypted ZIP file. It validates the destination name and
 * folder, inspects the package bytes, writes them to a hidden temporary file beside the target,
 * re-hashes what reached the disk and only then moves it into place. The folder is rechecked for
 * existence and for links in its ancestry before the temporary file is created and again before
 * the move. The returned record carries the full path, the SHA-256 hex, the size and the inspected
 * contents.
 */
using ControlCfdiFiscal.Core;
using System.Security.Cryptography;
using System.IO;

namespace ControlCfdiFiscal.Services;

public static class PackageArchiveStore
{
    public static SavedPackageArchive SaveAssociatedNewUnencrypted(SatPackageDownloadAttempt attempt, SatVerificationHistory history, string destination, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested(); ArgumentNullException.ThrowIfNull(attempt);
        // The storage copy is disposed when the save returns or throws.
        using var response = attempt.CopyForStorage(history);
        return SaveNewUnencrypted(response, destination, cancellation);
    }

    public static SavedPackageArchive SaveNewUnencrypted(SatPackageResponse response, string destination, CancellationToken cancellation = default)
        => SaveNewUnencryptedCore(response, destination, cancellation, null);

    internal static SavedPackageArchive SaveNewUnencryptedCore(SatPackageResponse response, string destination, CancellationToken cancellation, Action? afterChunk)
    {
        cancellation.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(response);
        if (string.IsNullOrWhiteSpace(destination)) throw new ArgumentException("Elige un archivo ZIP de destino.");
        string full = Path.GetFullPath(destination), name = Path.GetFileName(full);
        // The name comes from the full path, so a destination ending in a separator gives an empty
        // name, which fails the .zip check.
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("El destino debe ser un archivo .zip nuevo.");
        string folder = Path.GetDirectoryName(full)!;
        CheckFolder(folder);
        if (File.Exists(full) || Directory.Exists(full)) throw new IOException("El destino ya existe; elige otro nombre.");
        byte[] bytes = response.CopyPackage();
        string? temporary = null; bool ownsTemp = false;
        try
        {
            var contents = PackageArchiveInspector.Inspect(bytes, cancellation);
            byte[] expected = SHA256.HashData(bytes);
            cancellation.ThrowIfCancellationRequested();
            CheckFolder(folder);
            // Creating the temporary file in the target folder makes the final step a rename
            // within the same folder.
            temporary = Path.Combine(folder, ".paquete-" + Guid.NewGuid().ToString("N") + ".partial");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                // This is set only after CreateNew succeeds, so a name collision never deletes a
                // file that this call did not create.
                ownsTemp = true;
                // The bytes are written in 81920-byte chunks, with a cancellation check before
                // each one; a 200000-byte package goes out as 81920, 81920 and 36160 bytes.
                for (int offset = 0; offset < bytes.Length; offset += 81920)
                {
                    cancellation.ThrowIfCancellationRequested();
                    stream.Write(bytes, offset, Math.Min(81920, bytes.Length - offset));
                    afterChunk?.Invoke();
                }
                stream.Flush(true);
                stream.Position = 0;
                // The hash is recomputed from the flushed file rather than the buffer, so the
                // comparison covers what was actually read back from disk.
                if (!CryptographicOperations.FixedTimeEquals(expected, SHA256.HashData(stream)))
                    throw new IOException("No se confirmó la integridad del archivo guardado.");
            }
            cancellation.ThrowIfCancellationRequested();
            CheckFolder(folder);
            // With overwrite false, a destination created in the meantime makes the move throw,
            // and the temporary file is deleted in finally. Clearing ownsTemp afterwards keeps
            // finally from deleting the moved ZIP.
            File.Move(temporary, full, overwrite: false); ownsTemp = false;
            return new SavedPackageArchive(full, Convert.ToHexString(expected), bytes.Length, contents);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            if (ownsTemp && temporary is not null) File.Delete(temporary);
        }
    }

    private static void CheckFolder(string folder)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("La carpeta de destino no existe.");
        // The loop walks from the folder up to the root and rejects a reparse point at any level.
        for (var item = new DirectoryInfo(folder); item is not null; item = item.Parent)
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("No se admiten carpetas redirigidas o con enlaces.");
    }
}

public sealed record SavedPackageArchive(string Path, string Sha256, int CompressedBytes, PackageArchiveSummary Contents)
{ public override string ToString() => "Paquete local guardado (ruta omitida; no acredita descarga SAT)"; }
