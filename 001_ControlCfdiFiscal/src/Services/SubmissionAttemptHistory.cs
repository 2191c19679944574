/*
 * Tracks the chain of submission attempts for one request basis and allows a new attempt only
 * after the current one ended in a confirmed SAT "305" response. Each retry N is authorised by a
 * recovery marker at basis.recovery-NNNN. The marker is an encrypted record that pins the query
 * criteria, the SHA-256 of attempt N-1's journal and outcome files, and a reviewed certificate
 * hash. Resolve walks markers 1..N in order, re-checks each one against the prior attempt's
 * current files, rejects stray attempt files and returns attempt N as active. Prepare calls
 * Resolve, writes marker N+1 and then resolves again. Storage is SatExecutionMemory when it knows
 * the path, otherwise the file system.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class SubmissionAttemptHistory
{
    /// <summary>
    /// Upper bound on recovery markers: Prepare stops at 32, so a basis has at most 33 attempts
    /// (the basis itself plus 32 retries).
    /// </summary>
    private const int MaxRecoveries = 32;
    /// <summary>
    /// Largest marker file Load accepts, including the 4-byte header; Prepare keeps the ciphertext
    /// within Limit - 4 so Load can read back what it wrote.
    /// </summary>
    private const int Limit = 16 * 1024;
    /// <summary>
    /// Size cap that Hash applies to a prior attempt's journal and outcome files.
    /// </summary>
    private const int HistoryLimit = 32 * 1024;
    /// <summary>
    /// Counts as present when the in-memory store knows the path or when a file or a directory
    /// exists there, so a directory in the way also blocks.
    /// </summary>
    private static bool Present(string path)
        => SatExecutionMemory.Exists(path)
            || File.Exists(path)
            || Directory.Exists(path);

    /// <summary>
    /// Extra DPAPI entropy, so marker blobs decrypt only with this same purpose under the same
    /// user.
    /// </summary>
    private static readonly byte[] Purpose = "ControlCfdiFiscal.SubmissionRecovery.v1"u8.ToArray();

    /// <summary>
    /// Accepts exactly 64 uppercase hex characters, the form Convert.ToHexString gives for a
    /// SHA-256 digest; lowercase hex fails.
    /// </summary>
    private static bool IsHash(string? value)
        => value?.Length == 64 && value.All(c => (c is >= '0' and <= '9') || (c is >= 'A' and <= 'F'));

    /// <summary>
    /// Attempt 0 is the basis itself; later attempts add a four-digit suffix, so number 3 gives
    /// "basis.attempt-0003".
    /// </summary>
    private static string AttemptPath(string basis, int number)
        => number == 0 ? basis : basis + ".attempt-" + number.ToString("0000");

    /// <summary>
    /// Marker N authorises attempt N, so number 3 gives "basis.recovery-0003"; zero padding keeps
    /// ordinal sort equal to numeric order.
    /// </summary>
    private static string MarkerPath(string basis, int number)
        => basis + ".recovery-" + number.ToString("0000");

    /// <summary>
    /// Gives an uppercase hex SHA-256 of an attempt's history file, which is compared with the
    /// hashes stored in a marker.
    /// </summary>
    private static string Hash(string path)
    {
        if (SatExecutionMemory.Find(path) is { } memory) return memory.Digest(path);
        using var stream = new FileStream(
            SubmissionStoragePath.Check(path),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Files under 5 bytes or over 32 KiB are treated as incomplete instead of being hashed.
        if (stream.Length is < 5 or > HistoryLimit)
            throw new InvalidDataException(
                "Historial de intento incompleto.");
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns the stored outcome of the attempt at path only when the attempt has no receipt or
    /// verification files and the outcome carries response code "305" with no failure; otherwise it
    /// throws, which blocks both validation and preparation.
    /// </summary>
    private static SubmissionOutcome Confirm305(
        string path,
        SatDownloadQuery query)
    {
        // Any follow-up evidence for the attempt rules out recovery, even when a 305 outcome is
        // also stored.
        if (Present(path + ".receipt")
            || Present(path + ".verification")
            || Present(path + ".verification.next"))
            throw new InvalidOperationException(
                "El intento tiene seguimiento; no se admite recuperación 305.");
        var journal = new SubmissionAttemptJournal(path);
        var context = SatMassDownloadRequest.FromQuery(query);
        var outcome = new EncryptedSubmissionOutcomeStore().Load(journal, context);
        if (outcome.Failure is not null || outcome.ResponseCode != "305")
            throw new InvalidOperationException(
                "Solo un rechazo SAT 305 confirmado permite preparar otro intento.");
        return outcome;
    }

    /// <summary>
    /// Reads a marker from memory if it is registered there; otherwise from a file holding the
    /// 4-byte "CFR1" header followed by a DPAPI blob of Recovery JSON.
    /// </summary>
    private static Recovery Load(string path)
    {
        if (SatExecutionMemory.Find(path) is { } memory)
            return memory.Get<Recovery>(path);
        using var stream = new FileStream(
            SubmissionStoragePath.Check(path),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        if (stream.Length is < 5 or > Limit)
            throw new InvalidDataException("Recuperación incompleta; no reenviar.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual("CFR1"u8))
            throw new InvalidDataException("Formato de recuperación incompatible.");
        // Decrypts under the current user with Purpose as entropy; a CryptographicException thrown
        // here is not converted.
        var plain = ProtectedData.Unprotect(
            bytes[4..],
            Purpose,
            DataProtectionScope.CurrentUser);
        try
        {
            // Disallow makes unknown JSON properties fail instead of being ignored.
            var options = new JsonSerializerOptions
            {
                UnmappedMemberHandling =
                    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
            };
            return JsonSerializer.Deserialize<Recovery>(
                (ReadOnlySpan<byte>)plain, options)
                ?? throw new InvalidDataException(
                    "Recuperación vacía.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException(
                "Contenido de recuperación incompatible.");
        }
        finally
        {
            // The decrypted JSON is wiped whether or not deserialization succeeded.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Validates the whole recovery chain for basis and returns the attempt path and number that
    /// may be used now; any gap, foreign marker, changed history or unexpected attempt file throws
    /// instead.
    /// </summary>
    internal static ActiveAttempt Resolve(
        string basis,
        SatDownloadQuery query)
    {
        basis = SubmissionStoragePath.Check(basis);
        var parent = Path.GetDirectoryName(basis)!;
        var name = Path.GetFileName(basis);
        // Take(MaxRecoveries + 1) stops after 33 entries, which is enough to detect too many
        // without listing them all; sorting then lines up index i with marker i + 1.
        var markers = Entries(basis, ".recovery-")
            .Take(MaxRecoveries + 1)
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        if (markers.Length > MaxRecoveries)
            throw new InvalidDataException(
                "Demasiadas recuperaciones; requiere revisión.");
        // Markers must form the exact run 1..N: if only recovery-0002 exists, index 0 is compared
        // with recovery-0001 and the call throws.
        for (var i = 0; i < markers.Length; i++)
        {
            var number = i + 1;
            var marker = MarkerPath(basis, number);
            if (!string.Equals(
                    markers[i],
                    marker,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Secuencia de recuperación incompleta; no reenviar.");
            // Marker N is validated against attempt N - 1, so recovery-0001 is checked against the
            // basis file.
            var prior = AttemptPath(basis, number - 1);
            // Markers that TerminalSubmissionRecovery recognises are checked by that class and
            // skip the Recovery checks below.
            if (TerminalSubmissionRecovery.IsMarker(marker))
            {
                TerminalSubmissionRecovery.Validate(marker, prior, query, number);
                continue;
            }
            var proof = Load(marker);
            // The stored record must match this query, this position and version 1, and must carry
            // well-formed hashes and a timestamp.
            if (proof.Version != 1
                || proof.CriteriaHash != query.CriteriaHash
                || proof.Attempt != number
                || proof.PreparedUtc == default
                || !IsHash(proof.PreviousJournalHash)
                || !IsHash(proof.PreviousOutcomeHash)
                || !IsHash(proof.ReviewedCertificateHash))
                throw new InvalidDataException(
                    "Recuperación ajena o incompleta.");
            // The prior attempt must still show a confirmed 305 with no follow-up, and the marker
            // cannot predate that outcome.
            var confirmed = Confirm305(prior, query);
            // Re-hashing detects any change to the prior journal or outcome since the marker was
            // written.
            if (proof.PreparedUtc < confirmed.CompletedUtc
                || Hash(prior) != proof.PreviousJournalHash
                || Hash(prior + ".outcome") != proof.PreviousOutcomeHash)
                throw new InvalidDataException(
                    "El historial previo cambió; no reenviar.");
        }
        // Every attempt-numbered file must belong to an attempt that a marker covers; Take(257)
        // bounds this scan too.
        var extras = Entries(basis, ".attempt-")
            .Take(257)
            .ToArray();
        if (extras.Length > 256)
            throw new InvalidDataException(
                "Demasiados archivos de historial; requiere revisión.");
        foreach (var path in extras)
        {
            // What remains after "basis.attempt-" starts with the four-digit number, as in
            // "0002.receipt".
            var suffix = Path.GetFileName(path)[(name.Length + ".attempt-".Length)..];
            // With two markers, attempt-0002.outcome is accepted, while attempt-0003 or
            // attempt-0000 files throw.
            var invalidNumber = suffix.Length < 4
                || !int.TryParse(
                    suffix.AsSpan(0, 4),
                    out var number)
                || number < 1
                || number > markers.Length;
            if (invalidNumber)
                throw new InvalidDataException(
                    "Hay evidencia de intento sin recuperación íntegra; no reenviar.");
            suffix = suffix[4..];
            // After the number, only one of these known suffixes, or none, may follow.
            if (suffix is not (".receipt"
                or ".outcome"
                or ".verification"
                or ".verification.next"
                or ".verification.v77wait"
                or ".verification.next.v77wait"
                or ""))
                throw new InvalidDataException(
                    "Hay evidencia de intento sin recuperación íntegra; no reenviar.");
        }
        // With N valid markers the active attempt is number N; with none it is the basis itself,
        // number 0.
        return new ActiveAttempt(
            SubmissionStoragePath.Check(AttemptPath(basis, markers.Length)),
            markers.Length);
    }

    /// <summary>
    /// Lists paths starting with basis + suffix from both the in-memory store and the basis
    /// directory, merging duplicates regardless of case.
    /// </summary>
    private static IEnumerable<string> Entries(
        string basis,
        string suffix)
        => (SatExecutionMemory.Find(basis)?.Paths(basis + suffix)
            ?? Array.Empty<string>()).Concat(
            Directory.EnumerateFileSystemEntries(
                Path.GetDirectoryName(basis)!,
                Path.GetFileName(basis) + suffix + "*"))
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds the next recovery marker once the active attempt ended in a confirmed 305, and returns
    /// the newly active attempt.
    /// </summary>
    internal static ActiveAttempt Prepare(
        string basis,
        SatDownloadQuery query,
        string reviewedCertificateHash,
        DateTimeOffset now,
        CancellationToken cancellation = default)
    {
        if (!IsHash(reviewedCertificateHash))
            throw new ArgumentException(
                "Comprueba localmente la e.firma antes de preparar.");
        cancellation.ThrowIfCancellationRequested();
        var resolved = Resolve(basis, query);
        var confirmed = Confirm305(resolved.Path, query);
        // Refuses once 32 recoveries exist, and when now is earlier than the 305 completion, which
        // would make the new marker fail Resolve's PreparedUtc check.
        if (resolved.Number >= MaxRecoveries || now < confirmed.CompletedUtc)
            throw new InvalidOperationException(
                "Revisa el historial y el reloj antes de recuperar.");
        var next = resolved.Number + 1;
        // The new marker pins the hashes of the current attempt's journal and outcome, which
        // Resolve compares on every later call.
        var proof = new Recovery(
            1,
            query.CriteriaHash,
            next,
            Hash(resolved.Path),
            Hash(resolved.Path + ".outcome"),
            reviewedCertificateHash,
            now.ToUniversalTime());
        var memory = SatExecutionMemory.Find(basis);
        if (memory != null)
        {
            cancellation.ThrowIfCancellationRequested();
            memory.Put(MarkerPath(basis, next), proof);
            // Resolving again validates the marker just written and yields the new active attempt.
            return Resolve(basis, query);
        }
        var plain = JsonSerializer.SerializeToUtf8Bytes(proof);
        byte[] cipher;
        try
        {
            cipher = ProtectedData.Protect(
                plain,
                Purpose,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
        // Keeps header plus ciphertext within Limit so that Load accepts the file.
        if (cipher.Length
            > Limit - 4)
            throw new InvalidDataException(
                "Recuperación excesiva.");
        var marker = SubmissionStoragePath.Check(
            MarkerPath(basis, next));
        // Writing to a unique temporary file and then moving it means the marker path only ever
        // holds a complete, flushed file.
        var temp = SubmissionStoragePath.Check(
            basis + ".new-recovery-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var output = new FileStream(
                   temp,
                   FileMode.CreateNew,
                   FileAccess.Write,
                   FileShare.None))
        {
            output.Write("CFR1"u8);
            output.Write(cipher);
            output.Flush(true);
        }
        // The last cancellation check comes before the move, so a cancelled call publishes no
        // marker.
        cancellation.ThrowIfCancellationRequested();
        SubmissionStoragePath.Check(marker);
        // With overwrite false the move fails if marker N+1 already exists, so two preparations
        // cannot both claim the same number.
        File.Move(temp, marker, false);
        return Resolve(basis, query);
    }

    internal sealed record ActiveAttempt(string Path, int Number);

    /// <summary>
    /// Serialized marker body: Version must be 1, and Attempt equals the marker's own number.
    /// </summary>
    private sealed record Recovery(
        int Version,
        string CriteriaHash,
        int Attempt,
        string PreviousJournalHash,
        string PreviousOutcomeHash,
        string ReviewedCertificateHash,
        DateTimeOffset PreparedUtc);
}
