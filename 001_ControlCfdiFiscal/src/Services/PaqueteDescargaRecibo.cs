/*
 * Keeps an encrypted local record of a downloaded SAT package: request id, RFC, package id,
 * timestamps, SHA-256 and byte length, not the package itself. SaveNew and PrepareNew take bytes
 * from a download attempt, while SaveReceipt reads a ZIP already on disk. Both paths inspect and
 * hash the bytes, build a Receipt, run Validate and hand it to Write. Write stores the record in a
 * SatExecutionMemory session registered for the target if one exists; otherwise it seals the JSON
 * with DPAPI behind a "CFPK1" marker. LoadAndVerify reads from the same place, revalidates,
 * matches the identifiers and re-hashes the ZIP. Every path is first normalized and checked by
 * Target.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// What callers get back from LoadAndVerify; SatProvenanceVerified is false for every instance, and
/// ToString says the record does not prove SAT provenance.
/// </summary>
public sealed record PackageReceiptView(
    DateTimeOffset VerificationCompletedUtc,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    DateTimeOffset RecordedUtc,
    string Sha256,
    int Bytes)
{
    public bool SatProvenanceVerified => false;
    public override string ToString() => "Registro local de paquete (no acredita procedencia SAT)";
}

/// <summary>
/// Registro local cifrado de un paquete descargado. No guarda credenciales, certificados ni token;
/// la ruta local del ZIP es opcional y, si se indica, se verifica contra la huella del paquete.
/// </summary>
public sealed class EncryptedPackageReceiptStore
{
    private static readonly byte[] Purpose = "ControlCfdiFiscal.PackageReceipt.v1"u8.ToArray();
    /// <summary>
    /// Unknown JSON properties make deserialization throw JsonException, which LoadAndVerify turns
    /// into InvalidDataException.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        MaxDepth = 8,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    private sealed record Receipt(int Version, string RequestId, string Rfc, string PackageId,
        DateTimeOffset VerifiedUtc, DateTimeOffset StartedUtc, DateTimeOffset CompletedUtc, DateTimeOffset RecordedUtc,
        string Sha256, int Bytes);


    /// <summary>
    /// A null archivePath throws before anything is checked; PrepareNew is the variant that skips
    /// the on-disk ZIP comparison.
    /// </summary>
    public void SaveNew(string receiptPath, SatPackageDownloadAttempt attempt,
        SatVerificationHistory history, string? archivePath)
        => SaveEvidence(receiptPath, attempt, history, archivePath ?? throw new ArgumentNullException(nameof(archivePath)));

    public void PrepareNew(string receiptPath, SatPackageDownloadAttempt attempt, SatVerificationHistory history)
        => SaveEvidence(receiptPath, attempt, history, archivePath: null);

    private void SaveEvidence(string receiptPath, SatPackageDownloadAttempt attempt,
        SatVerificationHistory history, string? archivePath)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        string target = Target(receiptPath);
        // A name already held in session memory, as a file or as a directory, is refused.
        if (SatExecutionMemory.Exists(target) || File.Exists(target) || Directory.Exists(target))
            throw new IOException("El registro ya existe; elige otro nombre.");
        // The response is disposed when the method ends, and the copied package bytes are zeroed
        // in the finally below, even if inspection or validation throws.
        using var response = attempt.CopyForStorage(history);
        byte[] bytes = response.CopyPackage();
        Receipt data;
        try
        {
            PackageArchiveInspector.Inspect(bytes);
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            // With an archive path, the ZIP on disk must have the same length and hash as the
            // downloaded bytes.
            if (archivePath is not null) VerifyArchive(archivePath, bytes.Length, hash);
            SatPackageDownloadContext context = attempt.Context;
            context.EnsureCurrent(history);
            // RecordedUtc is taken now, so Validate requires the attempt's CompletedUtc not to be
            // later than the current time.
            data = new Receipt(1, context.RequestId, context.RequesterRfc, context.PackageId,
                context.VerificationCompletedUtc, attempt.StartedUtc, attempt.CompletedUtc, DateTimeOffset.UtcNow,
                hash, bytes.Length);
            Validate(data);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // Runs after the finally, so the package buffer is already cleared; any earlier exception
        // means nothing is written.
        Write(target, data);
    }

    /// <summary>
    /// Records a package already moved to its final ZIP: the archive on disk is inspected and
    /// hashed, and the receipt keeps the verification and exchange times given by the download.
    /// </summary>
    internal void SaveReceipt(string receiptPath, string criteriaHash, string requestId, string rfc, string packageId,
        string archivePath, DateTimeOffset completedUtc, SatPackageConsentUsage consentUsage)
    {
        // consentUsage supplies the verification and start times; completedUtc comes from the
        // caller, and Validate enforces their order.
        ArgumentException.ThrowIfNullOrEmpty(criteriaHash);
        ArgumentNullException.ThrowIfNull(consentUsage);
        string target = Target(receiptPath);
        if (SatExecutionMemory.Exists(target) || File.Exists(target) || Directory.Exists(target))
            throw new IOException("El registro ya existe; elige otro nombre.");
        byte[] bytes = ReadArchive(archivePath);
        Receipt data;
        try
        {
            PackageArchiveInspector.Inspect(bytes);
            data = new Receipt(1, requestId, rfc, packageId, consentUsage.VerificationCompletedUtc, consentUsage.StartedUtc,
                completedUtc, DateTimeOffset.UtcNow, Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
            Validate(data);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        Write(target, data);
    }

    /// <summary>
    /// Opens a receipt for the expected request, RFC and package and checks the ZIP against its
    /// SHA-256; any mismatch throws InvalidDataException.
    /// </summary>
    public PackageReceiptView LoadAndVerify(string receiptPath, string requestId, string rfc, string packageId, string archivePath)
    {
        string target = Target(receiptPath);
        Receipt? data;
        // If a session holds this target, the record is read from memory and the file system is
        // not touched.
        var session = SatExecutionMemory.Find(target);
        if (session is not null) data = session.Get<Receipt>(target);
        else
        {
            byte[] envelope;
            using (var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Between 6 and 65,536 bytes: the five-byte marker plus at least one byte of
                // sealed data.
                if (stream.Length is < 6 or > 65536) throw new InvalidDataException("Registro de paquete incompatible.");
                envelope = new byte[(int)stream.Length];
                stream.ReadExactly(envelope);
            }
            if (!envelope.AsSpan(0, 5).SequenceEqual("CFPK1"u8)) throw new InvalidDataException("Registro de paquete incompatible.");
            byte[] plain;
            // Unprotect fails for a tampered blob or one sealed by another Windows account; either
            // case surfaces as InvalidDataException.
            try { plain = ProtectedData.Unprotect(envelope.AsSpan(5).ToArray(), Purpose, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { throw new InvalidDataException("Registro dañado o protegido por otra cuenta Windows."); }
            try { data = JsonSerializer.Deserialize<Receipt>(plain, Options); }
            catch (JsonException) { throw new InvalidDataException("Registro de paquete dañado."); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        // Deserialize returns null for a JSON null literal, and the session lookup may also give
        // null.
        if (data is null) throw new InvalidDataException("Registro de paquete vacío.");
        // Only ArgumentException (from the id checks) is converted here; InvalidDataException from
        // Validate passes through unchanged.
        try { Validate(data); }
        catch (ArgumentException) { throw new InvalidDataException("Registro inconsistente."); }
        // Ordinal, case-sensitive comparison: an RFC that differs only in case is rejected.
        if (data.RequestId != requestId || data.Rfc != rfc || data.PackageId != packageId)
            throw new InvalidDataException("El registro corresponde a otra solicitud, RFC o paquete.");
        VerifyArchive(archivePath, data.Bytes, data.Sha256);
        return new PackageReceiptView(data.VerifiedUtc, data.StartedUtc, data.CompletedUtc, data.RecordedUtc, data.Sha256, data.Bytes);
    }

    private static byte[] ReadArchive(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rejects empty files and files above the package limit before allocating the buffer.
        if (stream.Length is <= 0 or > SatPackageResponseReader.MaxPackageBytes) throw new InvalidDataException("Paquete vacío o mayor a 10 MiB.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private void Write(string target, Receipt data)
    {
        var session = SatExecutionMemory.Find(target);
        if (session is not null)
        {
            // replace: false keeps an existing session entry from being overwritten, matching the
            // new-file rule on disk.
            session.Put(target, data, replace: false);
            return;
        }
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(data, Options);
        byte[] sealedData;
        try { sealedData = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        bool owned = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                owned = true;
                stream.Write("CFPK1"u8);
                stream.Write(sealedData);
                stream.Flush(flushToDisk: true);
            }
            // File.Move without overwrite throws if the target appeared after the earlier check;
            // owned stays true, so the temp file is removed.
            File.Move(temp, target);
            // Cleared so that the finally does not delete the temp path, which now is the record
            // itself.
            owned = false;
        }
        finally { if (owned) File.Delete(temp); }
    }
    private static void Validate(Receipt data)
    {
        // Re-aplica las reglas del dominio para la solicitud y el RFC.
        _ = new SatVerificationHistory(data.RequestId, data.Rfc);
        ValidatePackageId(data.PackageId);
        // Requires VerifiedUtc ≤ StartedUtc ≤ CompletedUtc ≤ RecordedUtc with VerifiedUtc set, a
        // byte count from 1 to the package limit, and a 64-character hex hash in either case.
        if (data.Version != 1 || data.VerifiedUtc == default || data.StartedUtc < data.VerifiedUtc ||
            data.CompletedUtc < data.StartedUtc || data.RecordedUtc < data.CompletedUtc || data.Bytes is <= 0 or > SatPackageResponseReader.MaxPackageBytes ||
            data.Sha256 is null || data.Sha256.Length != 64 || data.Sha256.Any(c => !char.IsAsciiHexDigit(c)))
            throw new InvalidDataException("Registro inconsistente.");
    }

    private static void ValidatePackageId(string id)
    {
        // Accepts 1 to 128 ASCII letters, digits, '_' or '-': "AB_12-x" passes, "a.b" is rejected.
        if (string.IsNullOrEmpty(id) || id.Length > 128 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-'))
            throw new ArgumentException("Identificador de paquete no admitido.");
    }
    private static string Target(string path)
    {
        // Normalizing to a full path lets relative and absolute spellings share one session key
        // and one file check.
        string full = Path.GetFullPath(path);
        if (!Path.GetExtension(full).Equals(".cfpk", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(full).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("Selecciona un archivo de registro .cfpk.");
        string root = Path.GetDirectoryName(full)!;
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("La carpeta del registro no existe.");
        // Walks from the folder up to the drive root and rejects any ancestor that is a reparse
        // point, such as a junction or symbolic link.
        for (var d = new DirectoryInfo(root); d is not null; d = d.Parent)
            if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("No se admiten carpetas redirigidas.");
        return full;
    }
    private static void VerifyArchive(string path, int length, string sha256)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length check short-circuits, so a size mismatch skips hashing; FixedTimeEquals then
        // compares the digest bytes.
        if (stream.Length != length || !CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(stream), Convert.FromHexString(sha256)))
        {
            throw new InvalidDataException("El ZIP no coincide con el paquete registrado; pudo cambiar o corresponde a otro archivo.");
        }
    }
}
