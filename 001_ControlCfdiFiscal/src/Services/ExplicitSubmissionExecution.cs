/*
 * Keeps an encrypted, append-only chain of explicit decisions to start a new SAT download
 * execution for one job and query criteria, and resolves which execution is current. Inspect or
 * InspectConfirmedResponse first captures digests of the current attempt's journal and outcome as
 * a candidate. Prepare or PrepareConfirmedResponse then resolves the current attempt again,
 * returns false if it moved and throws if the digests changed, before recording the new selection.
 * Selections go to the run's SatExecutionMemory when one holds the basis, otherwise to numbered
 * .cfx files plus a head file. ResolveBasis replays that chain link by link and throws instead of
 * falling back when any link or the head disagrees.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;

/// <summary>
/// Snapshot taken by InspectConfirmedResponse; PrepareConfirmedResponse compares each hash and the
/// response code with a fresh inspection and refuses if any differ.
/// </summary>
internal sealed record ConfirmedResponseRetryCandidate(SatDownloadQuery Query, string JournalPath, string JournalHash,
    string OutcomeHash, string ResponseCode);

internal static class ExplicitSubmissionExecution
{
    /// <summary>
    /// Passed as DPAPI entropy to every Protect and Unprotect here, so changing it makes every
    /// existing .cfx selection and head unreadable.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("ControlCfdiFiscal.ExplicitSubmissionExecution.v1");
    /// <summary>
    /// Serialized body of one .cfx link. Number is the 1-based chain position and must match the
    /// file name, PreviousJournal is the file name of the attempt it replaces, and the hashes are
    /// uppercase hex SHA-256 digests of that attempt's journal and outcome.
    /// </summary>
    private sealed record Selection(int Version, string Job, string Criteria, int Number, string ExecutionId,
        string PreviousJournal, string JournalHash, string? OutcomeHash, string Reason, DateTimeOffset AtUtc);

    /// <summary>
    /// Counts entries held in execution memory as present even when nothing exists on disk.
    /// </summary>
    private static bool Present(string path)
        => SatExecutionMemory.Exists(path) || File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Every selection chain lives under root/ExplicitExecutions/job/criteriaHash, so each job and
    /// query pair has its own numbered sequence.
    /// </summary>
    private static string Folder(string root, string job, SatDownloadQuery query)
        => SubmissionStoragePath.Check(Path.Combine(root, "ExplicitExecutions", job, query.CriteriaHash));

    private static string Digest(string path)
    {
        // Evidence held in execution memory is digested there and never read from disk.
        var retained = SatExecutionMemory.Find(path);
        if (retained is not null) return retained.Digest(path);
        using var stream = new FileStream(SubmissionStoragePath.Check(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files under 5 bytes or over 32 KiB are rejected instead of hashed.
        if (stream.Length is < 5 or > 32 * 1024) throw new InvalidDataException("Evidencia anterior incompleta; conserva el historial.");
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static Selection Load(string path)
    {
        using var file = new FileStream(SubmissionStoragePath.Check(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        // A valid file is the 4-byte CFX1 marker followed by a DPAPI blob, at most 16 KiB in
        // total.
        if (file.Length is < 5 or > 16 * 1024) throw new InvalidDataException("Selección de ejecución incompleta.");
        var data = new byte[(int)file.Length]; file.ReadExactly(data);
        if (!data.AsSpan(0, 4).SequenceEqual("CFX1"u8)) throw new InvalidDataException("Selección de ejecución incompatible.");
        var clear = ProtectedData.Unprotect(data.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser);
        // Unknown JSON members are rejected, and the decrypted bytes are zeroed whether
        // deserialization succeeds or throws.
        try { return JsonSerializer.Deserialize<Selection>(clear, new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow }) ?? throw new InvalidDataException("Selección vacía."); }
        catch (JsonException) { throw new InvalidDataException("Selección de ejecución dañada."); }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    /// <summary>Resolves the current explicit execution. Once any sequence exists, a missing or unreadable tip is
    /// indeterminate; it never returns to the original attempt.</summary>
    internal static string ResolveBasis(string root, string job, string basis, SatDownloadQuery query)
    {
        var retained = SatExecutionMemory.Find(basis);
        // With a retained run, only the in-memory active-execution key decides; without it the
        // basis itself is current and the disk chain is not consulted.
        if (retained is not null) return retained.Contains(basis + ".active-execution")
            ? retained.Get<string>(basis + ".active-execution") : basis;

        var folder = Folder(root, job, query);
        if (File.Exists(folder)) throw new InvalidDataException("Carpeta de ejecuciones incompatible.");
        // No folder means no explicit execution was ever recorded, so the original attempt is
        // still current.
        if (!Directory.Exists(folder)) return basis;
        var entries = Directory.GetFileSystemEntries(folder);
        // Names are zero-padded to ten digits, so ordinal order is numeric order, for example
        // 0000000002.cfx before 0000000010.cfx.
        var files = entries.Where(p => p.EndsWith(".cfx", StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToArray();

        // A sequence is authoritative. Once the first execution exists, a missing, unreadable, unlinked or different
        // selected predecessor means the chain cannot be replayed: never fall back to the original attempt.
        if (files.Length == 0 || entries.Any(p => !p.EndsWith(".cfx", StringComparison.Ordinal) &&
            Path.GetFileName(p) != "head"))
            throw new InvalidDataException("Selección incompleta; conserva la cadena para revisión.");
        // Each link is checked against the attempt selected before it: the first against the
        // history resolved from basis, the second against the history of basis.execution-<first
        // id>, and so on.
        string previous = basis;
        int count = 0;
        foreach (var file in files)
        {
            var selection = Load(file);
            count++;
            // The prior attempt's latest journal is resolved now, so a journal or outcome written
            // after the selection changes the digest and fails the link.
            var prior = SubmissionAttemptHistory.Resolve(previous, query).Path;
            if (selection.Version != 1 || selection.Job != job || selection.Criteria != query.CriteriaHash ||
                selection.Number != count || Path.GetFileName(file) != count.ToString("D10") + ".cfx" ||
                !Guid.TryParseExact(selection.ExecutionId, "N", out _) || selection.AtUtc == default ||
                selection.AtUtc.Offset != TimeSpan.Zero || string.IsNullOrWhiteSpace(selection.Reason) ||
                selection.Reason.Length > 1600 || selection.PreviousJournal != Path.GetFileName(prior) ||
                selection.JournalHash != Digest(prior) ||
                selection.OutcomeHash != (Present(prior + ".outcome") ? Digest(prior + ".outcome") : null))
                throw new InvalidDataException("La cadena de ejecuciones no coincide con su evidencia; no se reinició.");
            // The new execution path is built from the selection's id, so the next link and the
            // final result follow the chain rather than the file names.
            previous = SubmissionStoragePath.Check(basis + ".execution-" + selection.ExecutionId);
        }
        // Unlike .cfx files, head carries no marker; it is a bare DPAPI blob of at most 4096
        // bytes.
        var head = File.ReadAllBytes(SubmissionStoragePath.Check(Path.Combine(folder, "head")));
        if (head.Length is < 5 or > 4096) throw new InvalidDataException("Cabecera de selección incompleta.");
        var clearHead = ProtectedData.Unprotect(head, Purpose, DataProtectionScope.CurrentUser);
        try
        {
            // Head must read as count, a newline and the digest of the last .cfx, for example
            // "2\n<hex>". A deleted trailing link leaves head naming a count and digest that no
            // longer match.
            if (Encoding.UTF8.GetString(clearHead) != count + "\n" + Digest(files[^1]))
                throw new InvalidDataException("Falta una selección de ejecución; no se regresó al intento anterior.");
        }
        finally { CryptographicOperations.ZeroMemory(clearHead); }
        // Returns the last execution path itself; callers pass it through
        // SubmissionAttemptHistory.Resolve to reach its current journal.
        return previous;
    }

    /// <summary>Resolves an explicit execution whose record is selected by an immutable or lease-owned store.</summary>
    internal static (string Job, string Basis) ResolveShared(GeneralSatJobStore store, string job, string basis,
        SatDownloadQuery query)
    {
        // With an active store the caller's job is used as is; otherwise the job owning this
        // query's chain has to be discovered on disk.
        if (store.Active is not null) return (job, ResolveBasis(store.Root, job, basis, query));
        var root = SubmissionStoragePath.Check(Path.Combine(store.Root, "ExplicitExecutions"));
        if (File.Exists(root)) throw new InvalidDataException("El almacén de ejecuciones requiere revisión.");
        if (!Directory.Exists(root)) return Fallback();
        string? selected = null;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            // Job folders are scanned for one holding this criteria hash, and a second match is an
            // error rather than a choice.
            if (!Present(SubmissionStoragePath.Check(Path.Combine(directory, query.CriteriaHash)))) continue;
            if (selected is not null)
                throw new InvalidDataException("Existen ejecuciones paralelas para la misma consulta; conserva ambas para revisión.");
            selected = Path.GetFileName(directory);
        }
        if (selected is null) return Fallback();
        // The found job's primary record must list a query with the same criteria hash before its
        // chain is trusted.
        bool owns = store.OpenPrimary(selected, false).Queries.Any(q => q.CriteriaHash == query.CriteriaHash);
        if (!owns) throw new InvalidDataException("La ejecución no pertenece a una consulta compatible.");
        return (selected, ResolveBasis(store.Root, selected, basis, query));

        (string Job, string Basis) Fallback()
        {
            // With no selection chain, any basis.execution-* entry beside the basis shows an
            // execution was started whose selection is missing.
            if (Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(basis)!, Path.GetFileName(basis) + ".execution-*").Any())
                throw new InvalidDataException("Hay evidencia de una ejecución cuya selección falta; conserva el historial para revisión.");
            return (job, basis);
        }
    }

    internal static UnconfirmedRetryCandidate Inspect(string path, SatDownloadQuery query)
    {
        var request = SatMassDownloadRequest.FromQuery(query);
        var journal = new SubmissionAttemptJournal(path);
        journal.ValidateFor(request);
        // Any receipt or verification file means the request may have been accepted, so no retry
        // candidate is produced.
        foreach (var suffix in new[] { ".receipt", ".verification", ".verification.next",
            ".verification.v77wait", ".verification.next.v77wait" })
            if (Present(path + suffix)) throw new InvalidOperationException("Existe acuse o seguimiento; no se prepara un envío incierto.");
        // An outcome that loads without Failure is a confirmed SAT response; only a failed or
        // absent outcome counts as unconfirmed.
        if (Present(path + ".outcome") &&
            new EncryptedSubmissionOutcomeStore().Load(journal, request).Failure is null)
            throw new InvalidOperationException("Existe respuesta SAT confirmada; conserva su estado.");
        return new UnconfirmedRetryCandidate(
            query,
            path,
            Digest(path),
            Present(path + ".outcome") ? Digest(path + ".outcome") : null);
    }

    internal static ConfirmedResponseRetryCandidate InspectConfirmedResponse(string path, SatDownloadQuery query)
    {
        var request = SatMassDownloadRequest.FromQuery(query);
        var journal = new SubmissionAttemptJournal(path);
        journal.ValidateFor(request);
        foreach (var suffix in new[] { ".receipt", ".verification", ".verification.next",
            ".verification.v77wait", ".verification.next.v77wait" })
            if (Present(path + suffix)) throw new InvalidOperationException("La consulta tiene acuse o seguimiento; conserva su folio.");
        var outcome = new EncryptedSubmissionOutcomeStore().Load(journal, request);
        // Only a confirmed outcome with response code 5002 qualifies; a load failure or any other
        // code is refused.
        if (outcome.Failure is not null || outcome.ResponseCode != "5002")
            throw new InvalidOperationException("No hay una respuesta SAT rechazada que admita un nuevo intento.");
        return new ConfirmedResponseRetryCandidate(query, path, Digest(path), Digest(path + ".outcome"), outcome.ResponseCode);
    }

    internal static bool PrepareConfirmedResponse(string root, string job, string basis,
        ConfirmedResponseRetryCandidate candidate, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Confirmed-response retries are recorded only in execution memory, so they need a
        // retained run for this basis and write nothing to disk.
        var retained = SatExecutionMemory.Find(basis)
            ?? throw new InvalidOperationException("El intento anterior ya no está activo.");
        var current = SubmissionAttemptHistory.Resolve(ResolveBasis(root, job, basis, candidate.Query),
            candidate.Query).Path;
        // False means another execution was selected after inspection; the caller has to inspect
        // again.
        if (current != candidate.JournalPath) return false;
        // Inspecting again re-runs the receipt, verification and response-code checks, then
        // compares digests with the snapshot.
        var revalidated = InspectConfirmedResponse(current, candidate.Query);
        if (revalidated.JournalHash != candidate.JournalHash ||
            revalidated.OutcomeHash != candidate.OutcomeHash ||
            revalidated.ResponseCode != candidate.ResponseCode)
            throw new InvalidOperationException("La respuesta SAT cambió; vuelve a revisar el resultado.");
        token.ThrowIfCancellationRequested();
        // Kept in the run's execution memory so the new execution stays selected for this basis
        // and ResolveBasis returns it.
        retained.Put(basis + ".active-execution", basis + ".execution-" +
            Guid.NewGuid().ToString("N"), replace: true);
        return true;
    }

    /// <summary>Persists a new selection without replacing the prior chain or creating an execution before storage succeeds.</summary>
    internal static bool Prepare(string root, string job, string basis, UnconfirmedRetryCandidate candidate,
        string reason, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Same limits as ResolveBasis applies to stored reasons, so an accepted reason can always
        // be replayed.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 1600)
            throw new ArgumentException("Explica la decisión explícita de solicitud nueva.");
        var current = SubmissionAttemptHistory.Resolve(ResolveBasis(root, job, basis, candidate.Query),
            candidate.Query).Path;
        if (current != candidate.JournalPath) return false;
        var revalidated = Inspect(current, candidate.Query);
        // Both digests must match the snapshot, and a null OutcomeHash only matches null.
        if (revalidated.JournalHash != candidate.JournalHash || revalidated.OutcomeHash != candidate.OutcomeHash)
            throw new InvalidOperationException("La evidencia cambió durante la revisión; vuelve a comprobarla.");

        var retained = SatExecutionMemory.Find(basis);
        if (retained is not null)
        {
            token.ThrowIfCancellationRequested();
            // A retained run gets its new execution in memory only, with no .cfx file.
            retained.Put(basis + ".active-execution", basis + ".execution-" + Guid.NewGuid().ToString("N"), replace: true);
            return true;
        }

        var folder = Folder(root, job, candidate.Query);
        // Recorded so the finally block removes only a folder this call created and left empty.
        bool createdFolder = !Directory.Exists(folder);
        bool createdSelection = false; string? temporarySelection = null;
        try
        {
            token.ThrowIfCancellationRequested(); Directory.CreateDirectory(folder);
            int previousChain = Directory.GetFiles(folder, "*.cfx").Length;
            // Next number is the count of existing links plus one, and checked makes overflow
            // throw instead of wrapping.
            int number = checked(previousChain + 1);
            var selection = new Selection(1, job, candidate.Query.CriteriaHash, number, Guid.NewGuid().ToString("N"),
                Path.GetFileName(current), candidate.JournalHash, candidate.OutcomeHash, reason, DateTimeOffset.UtcNow);
            var final = SubmissionStoragePath.Check(Path.Combine(folder, number.ToString("D10") + ".cfx"));
            var temporary = final + ".partial"; temporarySelection = temporary;
            var clear = JsonSerializer.SerializeToUtf8Bytes(selection);
            byte[] protectedSelection;
            try { protectedSelection = ProtectedData.Protect(clear, Purpose, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(clear); }
            token.ThrowIfCancellationRequested();
            // CreateNew fails if a .partial already exists, and a leftover .partial also makes
            // ResolveBasis reject the folder.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set as soon as the temporary file exists, so a failed write or cancellation
                // deletes it in the finally block.
                createdSelection = true;
                stream.Write("CFX1"u8); stream.Write(protectedSelection); stream.Flush(flushToDisk: true);
            }
            token.ThrowIfCancellationRequested();
            // Overwrite false makes a concurrent writer that claimed the same number fail here
            // rather than replace its link. After the move the file is kept.
            File.Move(temporary, final, overwrite: false); createdSelection = false;
            var head = SubmissionStoragePath.Check(Path.Combine(folder, "head")); var headTemporary = head + ".partial";
            // Digest is taken over the stored bytes, marker included, exactly as ResolveBasis
            // recomputes it for the last file.
            var headData = Encoding.UTF8.GetBytes(number + "\n" + Digest(final));
            byte[] protectedHead; try { protectedHead = ProtectedData.Protect(headData, Purpose, DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(headData); }
            using (var stream = new FileStream(headTemporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(protectedHead); stream.Flush(flushToDisk: true); }
            // Head is replaced through a flushed temporary file and a move, not written in place.
            File.Move(headTemporary, head, overwrite: true);
            // Select the complete chain only after it is storable and fully valid, including its terminal evidence.
            ResolveBasis(root, job, basis, candidate.Query);
            return true;
        }
        finally
        {
            if (createdSelection && temporarySelection is not null) File.Delete(temporarySelection);
            // Only an empty folder is removed, so a completed link is never deleted here.
            if (createdFolder && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
    }

}
