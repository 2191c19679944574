/*
 * Persists a SAT verification history as a JSON snapshot encrypted with Windows DPAPI for the
 * current user, behind a four-byte header, and reads it back only for a matching request ID and
 * RFC. Save writes the main file through a uniquely named temporary file, then calls SaveWait to
 * write a second encrypted side file with per-attempt retry times and HTTP statuses. Load decrypts
 * the main file, joins side-file rows by attempt index and replays each attempt through
 * SatVerificationHistory.Record. The two files use different entropy purposes, so a payload
 * protected for one fails to unprotect with the other's.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Guarda el historial de verificación SAT cifrado para el usuario actual.</summary>
public sealed class EncryptedVerificationHistoryStore
{
    /// <summary>
    /// Plain JSON cap of 8 MiB (8 × 1024 × 1024 = 8,388,608 bytes); Save refuses larger snapshots
    /// and Load derives its 16 MiB envelope limit from it.
    /// </summary>
    private const int MaxPlainBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Passed to DPAPI as optional entropy, so changing it makes every existing main file fail to
    /// unprotect.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.VerificationHistory.v1"u8.ToArray();
    /// <summary>
    /// Disallowing unmapped members makes Deserialize throw JsonException on unknown properties,
    /// which Load turns into InvalidDataException; MaxDepth 32 bounds nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { MaxDepth = 32, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    /// <summary>
    /// Per-user local application data folder; no method in this class reads it.
    /// </summary>
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ControlCfdiFiscal", "VerificacionesSAT");

    public void Save(string path, SatVerificationHistory history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // Copies the history into version-1 records, taking PackageIds as an array so the snapshot
        // no longer depends on the live history.
        var snapshot = new Snapshot(1, history.RequestId, history.RequesterRfc,
            history.Attempts.Select(a => new AttemptData(a.StartedUtc, a.CompletedUtc,
                a.Response is null ? null : new ResponseData(a.Response.Code, a.Response.RawState, a.Response.RequestCode,
                    a.Response.CfdiCount, a.Response.Message, a.Response.PackageIds.ToArray()), a.Failure)).ToArray());
        var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, Options);
        byte[] protectedBytes;
        try
        {
            // The size check sits inside the try so the plaintext is wiped even when the snapshot
            // is rejected.
            if (bytes.Length > MaxPlainBytes) throw new InvalidDataException("Historial demasiado grande para este formato.");
            protectedBytes = ProtectedData.Protect(bytes, Purpose, DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        // File.Move with overwrite false repeats this check, so a target created by another writer
        // in between still makes the save throw.
        var target = Path.GetFullPath(path);
        if (File.Exists(target)) throw new IOException("El historial ya existe; elige otro nombre. No se sobrescribió.");
        // A random GUID in "N" format keeps concurrent saves from colliding on the temporary name.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var created = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeds, so cleanup never deletes a file that another
                // process created under the same name.
                created = true;
                stream.Write("CFV1"u8);
                stream.Write(protectedBytes);
                // Flush(true) asks the OS to write the bytes through to disk before the rename
                // publishes the file.
                stream.Flush(true);
            }
            // After a successful move the temporary path is gone, so the cleanup delete only acts
            // on failures before this point.
            File.Move(temp, target, overwrite: false);
            // Runs only after the main file is in place; SaveWait writes nothing when no attempt
            // has a retry time or HTTP status.
            SaveWait(target, history);
        }
        finally { if (created && File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Reads a history written by Save for the expected request and RFC only; every attempt goes
    /// back through Record, so a file that breaks its rules fails to load. Retry times and HTTP
    /// statuses come back from the wait side file when it exists.
    /// </summary>
    public SatVerificationHistory Load(string path, string expectedRequestId, string expectedRfc)
    {
        var source = Path.GetFullPath(path);
        var history = new SatVerificationHistory(expectedRequestId, expectedRfc);
        byte[] envelope;
        using (var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Protected data adds its own overhead, so anything past twice the plain cap is refused
            // before allocating.
            if (stream.Length is < 5 or > 2L * MaxPlainBytes) throw new InvalidDataException("Historial incompatible o excesivo.");
            // The length cap above keeps this cast to int in range.
            envelope = new byte[(int)stream.Length];
            stream.ReadExactly(envelope);
        }
        // The 5-byte minimum guarantees the 4-byte header slice exists; the header is checked
        // before any decryption.
        if (!envelope.AsSpan(0, 4).SequenceEqual("CFV1"u8)) throw new InvalidDataException("Formato de historial incompatible.");
        byte[] plain;
        // Only the bytes after the header form the DPAPI blob.
        try { plain = ProtectedData.Unprotect(envelope.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { throw new InvalidDataException("Historial dañado o protegido por otra cuenta Windows."); }
        try
        {
            var snapshot = JsonSerializer.Deserialize<Snapshot>(plain, Options);
            if (snapshot is null || snapshot.Version != 1 || snapshot.RequestId != expectedRequestId
                || snapshot.RequesterRfc != expectedRfc || snapshot.Attempts is null || snapshot.Attempts.Length > SatVerificationHistory.MaxAttempts)
                throw new InvalidDataException("El historial pertenece a otra solicitud o es incompatible.");
            // ToDictionary relies on LoadWait having rejected duplicate indexes; a missing side
            // file yields an empty dictionary.
            var waits = LoadWait(source, expectedRequestId, expectedRfc).ToDictionary(r => r.Index);
            for (var i = 0; i < snapshot.Attempts.Length; i++)
            {
                var a = snapshot.Attempts[i] ?? throw new InvalidDataException("Intento de verificación ausente.");
                // Packages absent from the JSON become an empty array; any ArgumentException while
                // rebuilding or recording is rethrown below as a damaged-history error.
                var response = a.Response is null ? null : new SatDownloadVerification(a.Response.Code, a.Response.State,
                    a.Response.RequestCode, a.Response.Count, a.Response.Message, a.Response.Packages ?? []);
                // Rows are keyed by position in the attempt array, so row index 2 attaches to the
                // third attempt; attempts without a row get a null retry time and status.
                var wait = waits.GetValueOrDefault(i);
                // A wait row must describe the same attempt it is attached to.
                if (wait is not null && (wait.StartedUtc != a.StartedUtc || wait.CompletedUtc != a.CompletedUtc))
                    throw new InvalidDataException("Metadatos V77 de otro intento; conserva ambos archivos.");
                history.Record(new SatVerificationAttempt(expectedRequestId, expectedRfc, a.StartedUtc, a.CompletedUtc, response, a.Failure)
                    { RetryNotBeforeUtc = wait?.RetryNotBeforeUtc, HttpStatus = wait?.HttpStatus });
            }
            return history;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        { throw new InvalidDataException("Historial de verificación dañado."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static readonly byte[] WaitPurpose = "ControlCfdiFiscal.VerificationWait.v77"u8.ToArray();

    private static void SaveWait(string target, SatVerificationHistory history)
    {
        // The index is taken before filtering, so kept rows keep their original position: if only
        // attempt 3 has a status, one row with Index 3 is written.
        var rows = history.Attempts.Select((a, i) => new WaitRow(i, a.StartedUtc, a.CompletedUtc,
            a.RetryNotBeforeUtc, a.HttpStatus)).Where(r => r.RetryNotBeforeUtc.HasValue || r.HttpStatus.HasValue).ToArray();
        if (rows.Length == 0) return;
        // Serialized with default options, while LoadWait reads it back with the shared Options.
        var json = JsonSerializer.SerializeToUtf8Bytes(new WaitSnapshot(1, history.RequestId, history.RequesterRfc, rows));
        byte[] protectedBytes;
        try { protectedBytes = ProtectedData.Protect(json, WaitPurpose, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(json); }
        // CreateNew makes this throw rather than replace an existing side file.
        using var stream = new FileStream(SubmissionStoragePath.Check(target + ".v77wait"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write("CFW7"u8);
        stream.Write(protectedBytes);
        stream.Flush(true);
    }

    /// <summary>
    /// Returns side-file rows checked against the request and RFC, or an empty array when the
    /// history has no side file.
    /// </summary>
    private static WaitRow[] LoadWait(string path, string request, string rfc)
    {
        var source = SubmissionStoragePath.Check(path + ".v77wait");
        if (!File.Exists(source)) return [];
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Side files over 1 MiB, or too short to hold the header plus one byte, are refused before
        // reading.
        if (stream.Length is < 5 or > 1_048_576) throw new InvalidDataException("Metadatos V77 incompatibles; conserva ambos archivos.");
        var envelope = new byte[(int)stream.Length];
        stream.ReadExactly(envelope);
        if (!envelope.AsSpan(0, 4).SequenceEqual("CFW7"u8)) throw new InvalidDataException("Metadatos V77 incompatibles.");
        var plain = ProtectedData.Unprotect(envelope.AsSpan(4).ToArray(), WaitPurpose, DataProtectionScope.CurrentUser);
        try
        {
            var snapshot = JsonSerializer.Deserialize<WaitSnapshot>(plain, Options);
            // Rejects rows that are null, have an index outside 0 to MaxAttempts - 1, reversed
            // times, a status outside 100 to 599 or a default retry time, and rejects repeated
            // indexes.
            if (snapshot is null || snapshot.Version != 1 || snapshot.RequestId != request
                || snapshot.RequesterRfc != rfc || snapshot.Rows is null || snapshot.Rows.Length > SatVerificationHistory.MaxAttempts
                || snapshot.Rows.Any(r => r is null || r.Index is < 0 or >= SatVerificationHistory.MaxAttempts || r.CompletedUtc < r.StartedUtc
                    || r.HttpStatus is < 100 or > 599 || r.RetryNotBeforeUtc == default(DateTimeOffset))
                || snapshot.Rows.Select(r => r.Index).Distinct().Count() != snapshot.Rows.Length)
                throw new InvalidDataException("Metadatos V77 de otra solicitud o incompatibles.");
            return snapshot.Rows;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Names differ from SatDownloadVerification's properties (RawState is stored as State,
    /// CfdiCount as Count), so Save and Load map them by hand; renaming a field changes the JSON
    /// and breaks existing files.
    /// </summary>
    private sealed record ResponseData(string Code, int State, string RequestCode, int Count, string Message, string[] Packages);
    private sealed record AttemptData(DateTimeOffset StartedUtc, DateTimeOffset CompletedUtc,
        ResponseData? Response, string? Failure, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? RetryNotBeforeUtc = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] int? HttpStatus = null);
    /// <summary>
    /// Load accepts only Version 1.
    /// </summary>
    private sealed record Snapshot(int Version, string RequestId, string RequesterRfc, AttemptData[] Attempts);
    private sealed record WaitRow(int Index, DateTimeOffset StartedUtc, DateTimeOffset CompletedUtc,
        DateTimeOffset? RetryNotBeforeUtc, int? HttpStatus);
    /// <summary>
    /// Carries the request ID and RFC like the main snapshot, so a side file from another request
    /// is refused.
    /// </summary>
    private sealed record WaitSnapshot(int Version, string RequestId, string RequesterRfc, WaitRow[] Rows);
}
