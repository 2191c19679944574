/*
 * Handles a manual retry after the SAT has terminally rejected a download request. Inspect checks
 * that the previous attempt's stored history shows a confirmed rejection with no packages, and it
 * hashes the evidence files into a proof. Prepare repeats those checks and writes an encrypted
 * marker named `basis.recovery-NNNN` for the next attempt number. Validate later reloads that
 * marker and checks it against the query, the number and a freshly computed proof. Storage is
 * either SatExecutionMemory, when it finds the path, or files protected with per-user DPAPI.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record TerminalRetryCandidate(SatDownloadQuery Query, int Attempt, string Proof);
internal sealed record TerminalRetryDecision(TerminalRetryCandidate Candidate, string Reason);

/// <summary>
/// Intervención manual sobre un rechazo terminal SAT, separada del boleto automático cerrado.
/// </summary>
internal static class TerminalSubmissionRecovery
{
    /// <summary>
    /// Passed as DPAPI optional entropy, so a marker unprotects only with these same bytes and the
    /// same user.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.TerminalRecovery.v83"u8.ToArray();
    private sealed record Marker(
        int Version, string CriteriaHash, int Attempt, string Proof,
        string Reason, DateTimeOffset PreparedUtc);
    /// <summary>
    /// Upper bound on a marker file, 16 KiB. Prepare keeps the sealed payload at or under Limit
    /// minus 4 so that the 4-byte header still fits.
    /// </summary>
    private const int Limit = 16 * 1024;
    private static bool Present(string path) =>
        SatExecutionMemory.Exists(path) || File.Exists(path) || Directory.Exists(path);

    private static string Digest(string path)
    {
        var memory = SatExecutionMemory.Find(path);
        if (memory is not null)
        {
            return memory.Digest(path);
        }
        using var stream = new FileStream(SubmissionStoragePath.Check(path), FileMode.Open,
            FileAccess.Read, FileShare.Read);
        // Files under 5 bytes or over 9 MiB are rejected before hashing.
        if (stream.Length < 5 || stream.Length > 9 * 1024 * 1024L)
        {
            throw new InvalidDataException("Evidencia de rechazo incompleta o excesiva.");
        }

        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Joins the hex digests of the request file, its `.receipt` and `.verification`, plus the wait
    /// file only if present, and hashes the result. Any change to these files changes the proof
    /// that Prepare and Validate compare.
    /// </summary>
    private static string Proof(string path) =>
        SatPollingPolicy.Hash(Digest(path) + Digest(path + ".receipt")
            + Digest(path + ".verification")
            + (Present(path + ".verification.v77wait") ? Digest(path + ".verification.v77wait") : ""));

    private static SatVerificationHistory Confirm(string path, SatDownloadQuery query)
    {
        // Only a primary CFDI query for Vigente documents with no folio qualifies.
        if (query.Content != SatDownloadContent.Cfdi || query.State != SatRequestedDocumentState.Vigente
            || query.Folio is not null)
        {
            throw new InvalidOperationException(
                "El intento manual conserva una consulta primaria XML Vigente.");
        }

        // Any of these files means a send or a publication has not settled, so a retry is refused.
        if (Present(path + ".outcome") || Present(path + ".verification.next")
            || Present(path + ".verification.next.v77wait"))
        {
            throw new InvalidOperationException(
                "Hay un envío incierto, respuesta sin acuse o publicación en curso; no reenviar.");
        }

        // The journal must match the request rebuilt from the query before the receipt and history
        // derived from it are trusted.
        var journal = new SubmissionAttemptJournal(path);
        var request = SatMassDownloadRequest.FromQuery(query);
        journal.ValidateFor(request);
        var receipt = new EncryptedSubmissionReceiptStore().Load(journal, request);
        var current = receipt.CreateHistory();
        var memory = SatExecutionMemory.Find(path);
        var history = memory is null
            ? new EncryptedVerificationHistoryStore().Load(path + ".verification",
                current.RequestId, current.RequesterRfc)
            : memory.History(path + ".verification", receipt);
        // Accepts only a latest attempt with no failure, code "5000", RawState 5, zero CFDI and no
        // package IDs. No earlier attempt may have reported packages or CFDI either.
        if (history.Latest is
            {
                Failure: null,
                Response:
                {
                    Code: "5000",
                    RawState: 5,
                    CfdiCount: 0
                } rejected
            } && rejected.PackageIds.Count == 0
            && !history.Attempts.Any(static a => a.Response is { } response
                && (response.PackageIds.Count > 0 || response.CfdiCount > 0)))
        {
            return history;
        }

        throw new InvalidOperationException(
            "Solo un rechazo terminal confirmado sin paquetes admite otro intento manual.");
    }

    /// <summary>
    /// Returns the attempt number exactly as given, and Prepare later compares it with the resolved
    /// history.
    /// </summary>
    internal static TerminalRetryCandidate Inspect(
        string path, SatDownloadQuery query, int attempt)
    {
        Confirm(path, query);
        return new(query, attempt, Proof(path));
    }

    /// <summary>
    /// File layout: a 4-byte "CFT3" header, then a DPAPI blob that holds the JSON Marker. Unknown
    /// JSON members are rejected, and the decrypted bytes are zeroed on every path out.
    /// </summary>
    private static Marker Load(string marker)
    {
        var memory = SatExecutionMemory.Find(marker);
        if (memory is not null)
        {
            return memory.Get<Marker>(marker);
        }

        using var stream = new FileStream(SubmissionStoragePath.Check(marker),
            FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length < 5 || stream.Length > Limit)
        {
            throw new InvalidDataException("Marcador manual incompleto.");
        }

        var buffer = new byte[checked((int)stream.Length)];
        stream.ReadExactly(buffer);
        if (!buffer.AsSpan(0, 4).SequenceEqual("CFT3"u8))
        {
            throw new InvalidDataException("Marcador manual incompatible.");
        }

        var plain = ProtectedData.Unprotect(buffer.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<Marker>(plain,
                new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
                ?? throw new InvalidDataException("Marcador vacío.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Marcador manual incompatible.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal static bool IsMarker(string path)
    {
        var memory = SatExecutionMemory.Find(path);
        if (memory is not null)
        {
            return memory.Is<Marker>(path);
        }
        using var stream = new FileStream(SubmissionStoragePath.Check(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> magic = stackalloc byte[4];
        // Checks only the header bytes and does not decrypt, so a damaged body still counts as a
        // marker here.
        return stream.Read(magic) == 4 && magic.SequenceEqual("CFT3"u8);
    }

    internal static void Validate(string marker, string previous, SatDownloadQuery query, int number)
    {
        var record = Load(marker);
        var history = Confirm(previous, query);
        // The proof is recomputed from the current evidence, so any change made after preparation
        // fails here. PreparedUtc must be UTC and no earlier than the latest verification.
        if (record.Version != 1 || record.CriteriaHash != query.CriteriaHash
            || record.Attempt != number || record.Proof != Proof(previous)
            || record.PreparedUtc == default || record.PreparedUtc.Offset != TimeSpan.Zero
            || record.PreparedUtc < history.Latest.CompletedUtc
            || !ValidReason(record.Reason))
        {
            throw new InvalidDataException(
                "El historial del intento manual no corresponde a esta consulta.");
        }
    }

    /// <summary>
    /// Allows 12 to 500 characters with no control characters, so newlines are excluded. Null
    /// fails.
    /// </summary>
    private static bool ValidReason(string? reason) =>
        reason is { Length: >= 12 and <= 500 }
        && !reason.Any(char.IsControl);

    internal static bool Prepare(string basis, TerminalRetryCandidate candidate, string reason,
        DateTimeOffset now, CancellationToken token)
    {
        if (!ValidReason(reason?.Trim()))
        {
            throw new ArgumentException(
                "Escribe un motivo de revisión de 12 a 500 caracteres, sin saltos de línea.");
        }

        // Attempts 0 through 31 are accepted.
        if (candidate.Attempt is < 0 or >= 32)
        {
            throw new InvalidOperationException("Número de intento incompatible.");
        }

        token.ThrowIfCancellationRequested();
        var history = SubmissionAttemptHistory.Resolve(basis, candidate.Query);
        // History has already moved past this attempt. For example, with Attempt 2 and Number 3,
        // it loads `recovery-0003`, returns false if that marker matches, and throws otherwise.
        if (history.Number > candidate.Attempt)
        {
            var existing = Load(basis + ".recovery-" + (candidate.Attempt + 1).ToString("0000"));
            return existing.CriteriaHash == candidate.Query.CriteriaHash
                && existing.Proof == candidate.Proof ? false
                : throw new InvalidOperationException(
                    "La consulta cambió desde la revisión; no se preparó otro intento.");
        }

        if (history.Number != candidate.Attempt || history.Number >= 32)
        {
            throw new InvalidOperationException("Revisa el historial antes de preparar.");
        }

        // The evidence is re-read so that changes since the user's review are caught before
        // anything is written.
        if (Inspect(history.Path, candidate.Query, history.Number).Proof != candidate.Proof)
        {
            throw new InvalidOperationException("Cambió la evidencia desde la confirmación; vuelve a revisarla.");
        }

        var confirmed = Confirm(history.Path, candidate.Query);
        // Validate requires the same ordering, so a clock earlier than the last verification is
        // refused here.
        if (now < confirmed.Latest.CompletedUtc)
        {
            throw new InvalidOperationException("Revisa el reloj antes de preparar.");
        }

        // Attempt 2 gives next 3, and the "0000" format names the marker `recovery-0003`.
        var next = history.Number + 1;
        var marker = new Marker(1, candidate.Query.CriteriaHash, next, candidate.Proof,
            reason.Trim(), now.ToUniversalTime());
        var memory = SatExecutionMemory.Find(basis);
        if (memory is not null)
        {
            token.ThrowIfCancellationRequested();
            // `replace: false` keeps an existing marker from being overwritten.
            memory.Put(basis + ".recovery-" + next.ToString("0000"), marker, replace: false);
            // Called again after writing the marker, and its result is not used.
            SubmissionAttemptHistory.Resolve(basis, candidate.Query);
            return true;
        }

        var content = JsonSerializer.SerializeToUtf8Bytes(marker);
        byte[] sealedContent;
        try
        {
            sealedContent = ProtectedData.Protect(content, Purpose, DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(content);
        }

        if (sealedContent.Length > Limit - 4)
        {
            throw new InvalidDataException("Marcador excesivo.");
        }

        var destination = SubmissionStoragePath.Check(basis + ".recovery-" + next.ToString("0000"));
        // A random name per call keeps concurrent preparations from sharing a temp file.
        var temporary = SubmissionStoragePath.Check(
            basis + ".new-recovery-" + Guid.NewGuid().ToString("N") + ".tmp");
        var ownsTemp = false;
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeds, so the cleanup below never deletes a file
                // this call did not create.
                ownsTemp = true;
                file.Write("CFT3"u8);
                file.Write(sealedContent);
                // Flushes to disk before the move, so the destination never holds unflushed
                // content.
                file.Flush(true);
            }

            token.ThrowIfCancellationRequested();
            // Without the overwrite flag this throws if the marker already exists, so a prepared
            // attempt is never replaced.
            File.Move(temporary, destination);
            ownsTemp = false;
            SubmissionAttemptHistory.Resolve(basis, candidate.Query);
            return true;
        }
        finally
        {
            // Removes the temp file after a write failure or a cancellation that comes before the
            // move.
            if (ownsTemp && File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
