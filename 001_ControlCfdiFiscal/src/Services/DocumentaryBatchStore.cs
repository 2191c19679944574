/*
 * Saves documentary batches to disk encrypted for the current Windows user, and reads them back.
 * Writing serializes a Payload to JSON, protects it with DPAPI using Purpose as entropy, prefixes
 * the four-byte "CBL1" marker and writes it through a temporary file that is then moved into
 * place. Reading reverses this: it checks size and marker, unprotects, then DeserializeValidated
 * checks the raw JSON shape before typed deserialization and rebuilds every variant from its XML.
 * Buffers holding plaintext are zeroed after use, and the generic SaveProtected and ReadProtected
 * share the same framing for other record types.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static partial class DocumentaryBatchStore
{
    /// <summary>
    /// Passed as DPAPI entropy to both Protect and Unprotect; data protected with one value cannot
    /// be unprotected with another, so changing it makes every existing file unreadable.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.DocumentaryBatch.v1"u8.ToArray();

    private sealed record Original(string Source, byte[] Xml);

    /// <summary>
    /// Version is written as 3 when the batch carries importer identity and 2 otherwise, and the
    /// reader accepts 1 to 3; Shape requires the Conflicts member from version 2 on.
    /// </summary>
    private sealed record Payload(int Version, Original[] Originals, ImportOutcome[] Outcomes,
                                  GeneralConversionResult Result,
                                  DocumentaryConflict[]? Conflicts = null,
                                  GeneralDownloadCoverage? Coverage = null);

    internal static byte[] SerializeValidated(DocumentaryBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (batch.Result.WasCancelled)
        {
            throw new InvalidOperationException("No guardar un lote cancelado.");
        }

        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(
            new Payload(batch.ImporterIdentity ? 3 : 2,
                        batch.Variants.Select(v => new Original(v.Source, v.CopyXml())).ToArray(),
                        batch.Outcomes.ToArray(), batch.Result, batch.Conflicts.ToArray(),
                        batch.DownloadCoverage));
        // Round trip: the fresh bytes go through the same validation Load uses, so a batch that
        // could not be loaded back is refused here, with the buffer zeroed before the exception is
        // rethrown.
        try { DeserializeValidated(serialized); }
        catch { CryptographicOperations.ZeroMemory(serialized); throw; }
        return serialized;
    }

    internal static void SaveNew(string path, DocumentaryBatch batch)
    {
        if (batch.Result.WasCancelled)
        {
            throw new InvalidOperationException("No guardar un lote cancelado.");
        }
        // Builds the same Payload as SerializeValidated; SaveProtected serializes it itself.
        SaveProtected(path, new Payload(batch.ImporterIdentity ? 3 : 2,
                                        batch.Variants.Select(v => new Original(v.Source, v.CopyXml())).ToArray(),
                                        batch.Outcomes.ToArray(), batch.Result,
                                        batch.Conflicts.ToArray(), batch.DownloadCoverage));
    }

    internal static void SaveProtected<T>(string path, T value)
    {
        SubmissionStoragePath.Check(path);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(value);
        byte[] protectedBytes;
        // The plaintext is zeroed whether Protect succeeds or throws.
        try { protectedBytes = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }

        // The temporary name is the target path plus 32 hex digits and ".tmp", so it sits beside
        // the target and does not collide with another save.
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Set only after CreateNew has created the file, so the finally block deletes a temporary
        // file this call made and nothing else; cleared after the move so the moved file is left
        // alone.
        bool writing = false;
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew,
                                               FileAccess.Write, FileShare.None))
            {
                writing = true;
                stream.Write("CBL1"u8);
                stream.Write(protectedBytes);
                // Flushes through to disk before the move, so the file that appears at path
                // already holds all its bytes.
                stream.Flush(true);
            }
            // The path is checked again because time has passed since the first check.
            SubmissionStoragePath.Check(path);
            // With overwrite false an existing file at path makes Move throw; writing is still
            // true then, so the temporary file is removed.
            File.Move(tempPath, path, overwrite: false);
            writing = false;
        }
        finally { if (writing) File.Delete(tempPath); }
    }

    internal static T ReadProtected<T>(string path, int maxBytes = 4_194_304)
    {
        SubmissionStoragePath.Check(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Five bytes is the four-byte marker plus at least one protected byte; the default limit
        // is 4,194,304 bytes (4 MiB), which also keeps the int cast below in range.
        if (stream.Length is < 5 || stream.Length > maxBytes)
        {
            throw new InvalidDataException("Registro de recuperación fuera de límite.");
        }
        byte[] data = new byte[(int)stream.Length];
        stream.ReadExactly(data);
        if (!data.AsSpan(0, 4).SequenceEqual("CBL1"u8))
        {
            throw new InvalidDataException("Formato de recuperación desconocido.");
        }
        ReadOnlySpan<byte> secret = data.AsSpan(4);
        byte[] plain = ProtectedData.Unprotect(secret.ToArray(), Purpose,
                                               DataProtectionScope.CurrentUser);
        try
        {
            // Unknown members raise JsonException, reported as InvalidDataException; a JSON null
            // result throws InvalidDataException directly and is not rewrapped.
            return JsonSerializer.Deserialize<T>(plain, new JsonSerializerOptions
            {
                MaxDepth = 32,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            }) ?? throw new InvalidDataException("Registro de recuperación vacío.");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                "Registro local incompatible; conserva el lote de origen.", error);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static DocumentaryBatch Load(string path)
    {
        SubmissionStoragePath.Check(path);
        const int minimumSize = 5;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The upper bound is 805,306,368 bytes (768 MiB), which fits in int, so the array
        // allocation below cannot overflow.
        if (stream.Length is < minimumSize or > 768L * 1024 * 1024)
        {
            throw new InvalidDataException("Tamaño de lote inválido.");
        }
        byte[] data = new byte[(int)stream.Length];
        stream.ReadExactly(data);
        if (!data.AsSpan(0, 4).SequenceEqual("CBL1"u8))
        {
            throw new InvalidDataException("Formato de lote desconocido.");
        }
        byte[] plain;
        try
        {
            ReadOnlySpan<byte> secret = data.AsSpan(4);
            plain = ProtectedData.Unprotect(secret.ToArray(), Purpose,
                                            DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException error)
        {
            // DPAPI failure is rewrapped with a message naming the two usual causes: another
            // Windows account, or a damaged file.
            throw new CryptographicException(
                "Este lote sólo se abre con la misma cuenta de Windows donde se guardó; " +
                "comprueba también que no esté dañado.", error);
        }
        // The decrypted JSON is zeroed once the batch is built, or after validation throws.
        try { return DeserializeValidated(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Reads a batch as SerializeValidated and SaveNew write it (version 1 to 3): exact shape,
    /// unknown members refused, every original XML read again and the stored summary recomputed
    /// from it. A cancelled or inconsistent batch is refused.
    /// </summary>
    internal static DocumentaryBatch DeserializeValidated(byte[] plain)
    {
        try
        {
            // Shape runs on the raw document first because typed deserialization would silently
            // fill missing members with defaults; there, missing or duplicate members are refused.
            using (JsonDocument document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 32 }))
            {
                Shape(document.RootElement);
            }
            Payload payload = JsonSerializer.Deserialize<Payload>(plain, new JsonSerializerOptions
            {
                MaxDepth = 32,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            }) ?? throw new InvalidDataException("Lote vacío.");
            // Version 1 to 3, no null arrays or items, and no cancelled result.
            if (payload.Version is < 1 or > 3 || payload.Originals is null || payload.Outcomes is null || payload.Result is null
                || payload.Result.WasCancelled || payload.Originals.Any(x => x?.Source is null || x.Xml is null)
                || payload.Outcomes.Any(x => x is null) || payload.Conflicts?.Any(x => x is null) == true)
            {
                throw new InvalidDataException("Lote incompatible o cancelado.");
            }
            // Each variant is rebuilt from its own bytes, so its UUID and SHA-256 come from the
            // XML, never from the file.
            var variants = payload.Originals.Select(x => new DocumentaryVariant(x.Source, x.Xml, new CfdiReader().Read(x.Xml))).ToList();
            // Only SourceFiles, EntriesReviewed and WasCancelled are taken from the stored Result
            // here; the batch derives the remainder from the rebuilt variants.
            var batch = new DocumentaryBatch(variants, [.. payload.Outcomes],
                new XmlBatchResult(payload.Result.SourceFiles, payload.Result.EntriesReviewed, payload.Result.WasCancelled),
                payload.Result.RejectedEntries, payload.Conflicts, payload.Coverage, importerIdentity: payload.Version == 3);
            // A difference between the derived Result and the stored one means the saved summary
            // does not match the saved XML.
            if (batch.Result != payload.Result)
            {
                throw new InvalidDataException("El resumen del lote no corresponde a sus XML.");
            }
            return batch;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException
                                      or FormatException or OverflowException or System.Xml.XmlException)
        {
            throw new InvalidDataException("Lote local incompatible; conserva el lote de origen.", error);
        }
    }

    /// <summary>
    /// Requires an object whose members are exactly the required names plus any of the optional
    /// ones, compared ordinally.
    /// </summary>
    private static void Fields(JsonElement value, string[] required, params string[] optional)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Objeto requerido en lote.");
        }
        var missing = new HashSet<string>(required, StringComparer.Ordinal);
        var allowed = new HashSet<string>(required.Concat(optional), StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
        {
            // Removing each name as it is seen makes a repeat fail: in
            // {"Source":1,"Source":2,"Xml":3} the second "Source" is no longer in allowed and
            // throws.
            if (!allowed.Remove(property.Name))
            {
                throw new InvalidDataException("Campo desconocido o duplicado en lote.");
            }
            missing.Remove(property.Name);
        }
        if (missing.Count != 0)
        {
            throw new InvalidDataException("Lote incompleto; no se sustituyen campos por cero.");
        }
    }

    private static void Shape(JsonElement root)
    {
        Fields(root, ["Version", "Originals", "Outcomes", "Result"],
               "Conflicts", "Coverage");
        // GetInt32 throws InvalidOperationException or FormatException on a non-integer Version,
        // which the caller's filter converts; version 1 may omit Conflicts.
        if (root.GetProperty("Version").GetInt32() >= 2 && !root.TryGetProperty("Conflicts", out _))
        {
            throw new InvalidDataException("Faltan conflictos del lote v2.");
        }
        // Result takes no optional members, so all five must be present.
        Fields(root.GetProperty("Result"), ["SourceFiles", "EntriesReviewed",
               "UniqueDocuments", "RejectedEntries", "WasCancelled"]);
        JsonElement originals = root.GetProperty("Originals");
        // EnumerateArray throws InvalidOperationException when the member is not an array, caught
        // by the same filter.
        foreach (JsonElement original in originals.EnumerateArray())
        {
            Fields(original, ["Source", "Xml"]);
        }
        JsonElement outcomes = root.GetProperty("Outcomes");
        foreach (JsonElement outcome in outcomes.EnumerateArray())
        {
            Fields(outcome, ["FileName", "Status", "Detail", "Hash"]);
        }
        // Conflicts and Coverage may be present as JSON null, which skips their checks.
        if (root.TryGetProperty("Conflicts", out JsonElement conflicts) &&
            conflicts.ValueKind != JsonValueKind.Null)
        {
            foreach (JsonElement conflict in conflicts.EnumerateArray())
            {
                Fields(conflict, ["Uuid", "Sha256", "Source", "OriginalRetained"]);
            }
        }
        if (root.TryGetProperty("Coverage", out JsonElement coverage) &&
            coverage.ValueKind != JsonValueKind.Null)
        {
            Fields(coverage, ["Rfc", "Rows", "Metadata"]);
            JsonElement rows = coverage.GetProperty("Rows");
            foreach (JsonElement row in rows.EnumerateArray())
            {
                Fields(row, ["Query", "Direction", "Content", "From", "Through",
                             "Package", "State", "Detail"]);
            }
            JsonElement metadata = coverage.GetProperty("Metadata");
            // Only an empty Metadata array is accepted; any entry rejects the whole file.
            if (metadata.GetArrayLength() != 0)
            {
                throw new InvalidDataException("El lote sólo admite cobertura XML.");
            }
        }
    }
}
