/*
 * Stores a Dossier as a file sealed with DPAPI for the current Windows user, and loads it back
 * only after full revalidation. On save, the IVA ledger is validated, the dossier is serialized to
 * UTF-8 JSON, sealed with a fixed entropy, prefixed with a four-byte marker and written through a
 * temporary file. Load checks the size and marker, unprotects the payload and passes the plaintext
 * to DeserializeValidated. That method rebuilds every integrity rule: version range, limits,
 * UUIDs, hashes, SAT history, audit order and the ledger. Plaintext buffers are zeroed after use
 * on both paths.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Guarda el expediente en un sobre binario cifrado con DPAPI en el perfil del usuario.
/// La confianza no se delega al disco: toda lectura revalida parser, huellas, estados y ledger.
/// </summary>
public sealed class EncryptedDossierStore
{
    /// <summary>
    /// Load compares the first four bytes against this marker; the DPAPI blob starts right after
    /// it.
    /// </summary>
    private static readonly byte[] Magic = "CFF1"u8.ToArray();
    /// <summary>
    /// Entropy passed to both Protect and Unprotect; a blob sealed with other entropy does not
    /// unprotect.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("ControlCfdiFiscal.Expediente.v1");

    /// <summary>
    /// Overwrites an existing file, keeping the previous content as path + ".bak" through
    /// File.Replace.
    /// </summary>
    public void Save(string path, Dossier dossier) => SaveCore(path, dossier, true);
    public void SaveNew(string path, Dossier dossier)
    {
        if (!string.Equals(Path.GetExtension(path), ".cff", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El nuevo expediente debe terminar en .cff.", nameof(path));
        SaveCore(path, dossier, false);
    }
    private static void SaveCore(string path, Dossier dossier, bool overwrite)
    {
        // File.Move later also fails if the target appears after this check, so an existing
        // expediente is never overwritten on this path.
        if (!overwrite && File.Exists(path)) throw new IOException("El archivo ya existe; elige un nombre nuevo.");
        // Validating before serializing means an inconsistent ledger is never written to disk.
        IvaAllocationLedger.Validate(dossier);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(dossier);
        byte[] sealedData;
        try { sealedData = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // Escritura exclusiva + flush + reemplazo atómico: nunca deja un expediente a medio escribir.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Set only after CreateNew succeeds, so the cleanup never deletes a file it did not
        // create; after a successful Replace or Move the temp is gone and nothing is deleted.
        bool owned = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                owned = true;
                stream.Write(Magic);
                stream.Write(sealedData);
                stream.Flush(flushToDisk: true);
            }
            if (overwrite && File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
        finally { if (owned && File.Exists(temp)) File.Delete(temp); }
    }

    public Dossier Load(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Requires at least the marker plus one byte and at most 128 MiB (128 << 20 = 134,217,728
        // bytes).
        if (stream.Length < Magic.Length + 1 || stream.Length > 128 << 20)
            throw new InvalidDataException("Tamaño de expediente inválido.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("El archivo no es un expediente compatible.");
        byte[] plain = ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser);
        try { return DeserializeValidated(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static Dossier DeserializeValidated(ReadOnlySpan<byte> plain)
    {
        // ArgumentException raised anywhere in this block reaches callers as InvalidDataException,
        // with the original kept as the inner exception.
        try
        {
        var dossier = JsonSerializer.Deserialize<Dossier>(plain)
            ?? throw new InvalidDataException("Expediente vacío.");
        // Summing lengths as long avoids int overflow when many large documents are added up.
        if (dossier.FormatVersion is (< 1 or > 7) || dossier.Profile is null || dossier.Profile.Validate() is not null ||
            dossier.Documents is null || dossier.Audit is null || dossier.Outcomes is null ||
            dossier.Documents.Any(x => x is null || x.OriginalXml is null) || dossier.Documents.Count > ImportService.MaxDocuments ||
            dossier.Documents.Sum(x => (long)x.OriginalXml.Length) > ImportService.MaxXmlBytes)
            throw new InvalidDataException("Expediente incompatible o inconsistente.");
        // UUIDs are compared without case, so "abc" and "ABC" count as a duplicate.
        var uuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in dossier.Documents)
        {
            // Convert.ToHexString yields uppercase and != is ordinal, so the stored Sha256 must be
            // uppercase hex; a lowercase value fails here.
            if (item.Document is null || item.Findings is null || !Enum.IsDefined(item.Review) || !uuids.Add(item.Document.Uuid) ||
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(item.OriginalXml!)) != item.Sha256)
                throw new InvalidDataException("La integridad de los documentos no coincide.");
            var history = item.SatHistory;
            if (history is not null)
            {
                // SAT history is accepted only from format version 2 on, and its hash comparison
                // ignores case.
                if (dossier.FormatVersion < 2 || !string.Equals(history.Uuid, item.Document.Uuid, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(history.XmlSha256, item.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("El historial SAT corresponde a otro XML.");
            }
        }
        // Audit entries must be numbered 1, 2, 3… in list order; [1, 2, 4] fails at index 2.
        if (dossier.Audit.Where((e, index) => e is null || e.Sequence != index + 1).Any())
            throw new InvalidDataException("Secuencia de bitácora inconsistente.");
        IvaAllocationLedger.Validate(dossier);
        return dossier;
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("Expediente con evidencias o historial inconsistentes.", ex);
        }
    }
}
