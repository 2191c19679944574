/*
 * Coordinates, for one job, sending each of its download queries and reading back where each one
 * stands, using files under the job store's Root and SharedRoot. Read works out a per-query state,
 * first from the accepted-request store when store.Active exists and otherwise from the journal
 * that JournalPath picks plus its sibling .receipt, .outcome and .verification evidence. The
 * submit, list and prepare methods take a per-query exclusive lock file through TryLease before
 * calling Read, so state is observed and acted on while the lock is held. SubmitPendingAsync sends
 * only NotAttempted queries in job order and stops once a query reads Rejected305. The
 * Read*Candidates methods list queries eligible for another attempt without network calls, and
 * each matching Prepare* method rechecks that state under run locks and a lease before setting up
 * the next attempt.
 */
using System.Runtime.InteropServices;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Coordina el envío y la recuperación de las solicitudes de un trabajo.</summary>
internal sealed partial class GeneralSatSubmissionCoordinator
{
    /// <summary>
    /// Opened for jobId in the constructor; every journal, lock and package path here is built from
    /// its Root or SharedRoot, and its Active memory switches several methods to the
    /// accepted-request route.
    /// </summary>
    private readonly GeneralSatJobStore store;
    private readonly string jobId;
    /// <summary>
    /// Per-job "Requests" folder under store.Root that holds the base journal for each query and,
    /// when store.Active is null, its lock file.
    /// </summary>
    private readonly string requestsRoot;

    internal GeneralSatSubmissionCoordinator(GeneralSatJobStore store, string jobId)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Opening the job comes before any folder is created; the opened job is not kept, so each
        // later method reopens it and reads its current Queries.
        store.Open(jobId);
        this.store = store;
        this.jobId = jobId;
        // Check runs on the combined path and again after CreateDirectory, so the second call sees
        // the folder as it now exists on disk.
        requestsRoot = SubmissionStoragePath.Check(Path.Combine(store.Root, "Requests"));
        Directory.CreateDirectory(requestsRoot);
        SubmissionStoragePath.Check(requestsRoot);
    }

    /// <summary>
    /// Base journal named after the query's criteria hash; a hash "ab12" gives Requests/ab12.cfi,
    /// and Read appends suffixes such as ".receipt" to whatever JournalPath returns.
    /// </summary>
    private string BaseJournalPath(SatDownloadQuery query) =>
        SubmissionStoragePath.Check(Path.Combine(requestsRoot, query.CriteriaHash + ".cfi"));

    /// <summary>
    /// Only Item2 of the ResolveShared tuple is used here; the unconfirmed and confirmed-response
    /// prepare methods pass Item1 on instead.
    /// </summary>
    private string AttemptBasis(SatDownloadQuery query) =>
        ExplicitSubmissionExecution.ResolveShared(store, jobId, BaseJournalPath(query), query).Item2;

    /// <summary>
    /// Within this class the string is only a key for store.Active's Is, Get and Put; the file path
    /// form keeps it unique per criteria hash.
    /// </summary>
    private string RetryJournalKey(SatDownloadQuery query) =>
        SubmissionStoragePath.Check(Path.Combine(
            store.Root, "AcceptedRetry", query.CriteriaHash + ".path"));

    /// <summary>Indica el journal que corresponde a la consulta (o al segundo intento activo).</summary>
    internal string JournalPath(SatDownloadQuery query)
    {
        // The attempt history's path is the default answer and is computed even when a retry
        // journal ends up replacing it.
        var path = SubmissionAttemptHistory.Resolve(AttemptBasis(query), query).Path;
        var memory = store.Active;
        // The "!= true" test covers both a null store.Active and a missing AcceptedRetryJournal
        // entry; either way the history path stands.
        if (memory?.Is<AcceptedRetryJournal>(RetryJournalKey(query)) != true)
        {
            return path;
        }

        var retry = memory.Get<AcceptedRetryJournal>(RetryJournalKey(query));
        var authority = new AcceptedSatRequestStore(store.SharedRoot).ReadState(query);
        var activeId = authority?.Request.CreateHistory().RequestId;
        // The retry journal wins while the accepted store is mid-retry (Armed or Sending) or once
        // it reports a request id other than PriorAcceptedId. Example: a link saved with prior id
        // "A" is used when the store now reports "B", but not when it still reports "A" in another
        // phase. A null state gives a null activeId, so the history path is returned.
        if (authority?.RetryPhase is "Armed" or "Sending" || activeId is not null &&
            activeId != retry.PriorAcceptedId)
        {
            return retry.Path;
        }

        return path;
    }

    /// <summary>Toma el candado antes de observar evidencia; el descriptor se cierra al salir.</summary>
    internal FileStream? TryLease(SatDownloadQuery query)
    {
        // Without active memory the lock lives in the job's Requests folder; with it, in the
        // shared AcceptedSatRequests folder, so every job on the same SharedRoot opens the same
        // lock file for the same criteria hash.
        var leaseNamespace = store.Active is null
            ? requestsRoot
            : SubmissionStoragePath.Check(Path.Combine(store.SharedRoot, "AcceptedSatRequests"));
        Directory.CreateDirectory(leaseNamespace);
        var leasePath = SubmissionStoragePath.Check(Path.Combine(
            leaseNamespace, query.CriteriaHash + ".lock"));
        try
        {
            // FileShare.None makes the open exclusive; the caller holds the lock until it disposes
            // the stream, and OpenOrCreate means the lock file is created on first use and left in
            // place.
            return new FileStream(leasePath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
        {
            // The low word of HResult, 32 or 33, is the Windows sharing or lock violation raised
            // when another handle holds the file, so null means "busy"; any other IOException
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Evidence counts as present in any of three forms: an entry known to SatExecutionMemory, a
    /// plain file or a directory.
    /// </summary>
    private static bool Present(string path) =>
        SatExecutionMemory.Exists(path) || File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Counts the attempt in the shared send ledger whenever the request may have left; a session
    /// that never reserved (NotSent) or never started is not counted.
    /// </summary>
    private void RecordSend(SatDownloadQuery query, SubmissionSessionState state)
    {
        // Both submit loops call this from a finally block, so it also runs when SubmitAsync
        // throws, using whatever state the session reached at that moment.
        if (state is SubmissionSessionState.NotSent or SubmissionSessionState.AwaitingConsent
            or SubmissionSessionState.Ready) return;
        new SatFragmentLedger(store.SharedRoot).RecordSend(query);
    }

    internal GeneralSatRequestProgress Read(SatDownloadQuery query)
    {
        // Built outside the try, so an exception from FromQuery propagates instead of being
        // reported as Damaged.
        var criteria = SatMassDownloadRequest.FromQuery(query);
        try
        {
            // With active memory the accepted-request store overrides the local journal: Armed
            // reads as NotAttempted, so the submit loops will send it again; Sending reads as
            // Unconfirmed; any other phase reads as AwaitingVerification carrying the stored
            // request.
            if (store.Active is not null)
            {
                var accepted = new AcceptedSatRequestStore(store.SharedRoot).ReadState(query);
                if (accepted is not null)
                {
                    if (accepted.RetryPhase == "Armed")
                    {
                        return Result(GeneralSatRequestState.NotAttempted);
                    }

                    if (accepted.RetryPhase == "Sending")
                    {
                        return Result(GeneralSatRequestState.Unconfirmed);
                    }

                    return Result(GeneralSatRequestState.AwaitingVerification,
                        verification: accepted.Request);
                }
            }

            // The local journal route, used when there is no active memory or no accepted state
            // for this query.
            var path = JournalPath(query);
            var attempt = new SubmissionAttemptJournal(path);
            bool receipt = Present(path + ".receipt");
            bool outcome = Present(path + ".outcome");
            // With no journal, any leftover receipt, outcome, verification file or non-empty
            // package folder makes the query Damaged; only a fully clean query is NotAttempted and
            // so eligible to be sent.
            if (!attempt.Exists)
            {
                var packageRoot = SubmissionStoragePath.Check(Path.Combine(
                    store.Root, "Packages", query.CriteriaHash));
                return Result(receipt || outcome || Present(path + ".verification") ||
                    Present(path + ".verification.next") ||
                    Directory.Exists(packageRoot) && Directory.EnumerateFileSystemEntries(packageRoot).Any()
                        ? GeneralSatRequestState.Damaged
                        : GeneralSatRequestState.NotAttempted);
            }

            // Checks the journal against the criteria built from the query; an exception of one of
            // the caught types ends as Damaged.
            attempt.ValidateFor(criteria);
            // A receipt and an outcome together contradict each other, so neither is trusted.
            if (receipt && outcome)
            {
                return Result(GeneralSatRequestState.Damaged);
            }

            if (receipt)
            {
                var confirmed = new EncryptedSubmissionReceiptStore().Load(attempt, criteria);
                return Result(GeneralSatRequestState.AwaitingVerification, confirmed);
            }

            if (outcome)
            {
                var final = new EncryptedSubmissionOutcomeStore().Load(attempt, criteria);
                // Outcome mapping: a recorded Failure gives Damaged; response code "305" gives
                // Rejected305; any other code gives ResponseWithoutTracking. The code and
                // completion time are reported only when there is no failure.
                var state = final.Failure is not null
                    ? GeneralSatRequestState.Damaged
                    : final.ResponseCode == "305"
                        ? GeneralSatRequestState.Rejected305
                        : GeneralSatRequestState.ResponseWithoutTracking;
                return Result(state, responseCode: final.Failure is null ? final.ResponseCode : null,
                    responseUtc: final.Failure is null ? final.CompletedUtc : null);
            }

            // A journal with neither receipt nor outcome means the request may have left without
            // any recorded answer.
            return Result(GeneralSatRequestState.Unconfirmed);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or
            ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types become Damaged; any other exception propagates to
            // the caller.
            return Result(GeneralSatRequestState.Damaged);
        }

        // Local helper so every return copies hash, direction and content from the query;
        // LastResponseUtc is set through the initializer.
        GeneralSatRequestProgress Result(GeneralSatRequestState state,
            SatVerificationRequest? verification = null, string? responseCode = null,
            DateTimeOffset? responseUtc = null) => new(
                query.CriteriaHash, query.Direction, query.Content, state, verification, responseCode)
                { LastResponseUtc = responseUtc };
    }

    /// <summary>Estado conjunto consultable durante una operación ya activa.</summary>
    internal IReadOnlyList<GeneralSatRequestProgress> ReadProgress() =>
        store.Open(jobId).Queries.Select(query =>
        {
            // The lease covers only this Read and is released when the lambda returns; ToArray
            // runs the lambdas now, so one lock is freed before the next is taken. A query held by
            // another session reads as InProgress without touching its files.
            using var lease = TryLease(query);
            return lease is null
                ? new GeneralSatRequestProgress(query.CriteriaHash, query.Direction, query.Content,
                    GeneralSatRequestState.InProgress, null, null)
                : Read(query);
        }).ToArray();

    /// <summary>Envía, en orden, solo consultas que nunca iniciaron un intento.</summary>
    internal async Task<IReadOnlyList<GeneralSatRequestProgress>> SubmitPendingAsync(
        Func<SatMassDownloadRequest, CancellationToken, Task<ExperimentalExchangeResult<ExperimentalSubmission>>> send,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(send);
        cancellation.ThrowIfCancellationRequested();
        // A Rejected305 anywhere in the job blocks the whole batch: nothing is sent and a fresh
        // progress list is returned.
        if (ReadProgress().Any(result => result.State == GeneralSatRequestState.Rejected305))
        {
            return ReadProgress();
        }

        // Queries are visited in the order the reopened job stores them.
        foreach (var query in store.Open(jobId).Queries)
        {
            cancellation.ThrowIfCancellationRequested();
            using var lease = TryLease(query);
            // Read runs under the lease, so a query another session is using, or one that has any
            // evidence, is skipped without being sent.
            if (lease is null || Read(query).State != GeneralSatRequestState.NotAttempted)
            {
                continue;
            }

            // Both the batch scope and the individual query scope must allow the hash; otherwise
            // the query stays NotAttempted and is skipped.
            if (!SatBatchNetworkScope.Allows(query.CriteriaHash) ||
                !SatIndividualQueryScope.Allows(query.CriteriaHash))
            {
                continue;
            }

            if (store.Active is not null)
            {
                // Checked before any session or journal is created; an exception here propagates
                // and ends the loop.
                AcceptedSatRequestStore.EnsureProtectionAvailable();
            }

            var criteria = SatMassDownloadRequest.FromQuery(query);
            using var session = new ExperimentalSubmissionSession(
                criteria, send, new SubmissionAttemptJournal(JournalPath(query)));
            // Consent is confirmed before SubmitAsync runs.
            session.ConfirmConsent();
            try
            {
                await session.SubmitAsync(cancellation).ConfigureAwait(false);
            }
            finally
            {
                // The finally block records the send even when SubmitAsync throws; the exception
                // then leaves the loop, and later queries are not sent.
                RecordSend(query, session.State);
            }
            // A 305 on this query ends the loop, so later queries stay NotAttempted for a later
            // run.
            if (Read(query).State == GeneralSatRequestState.Rejected305)
            {
                break;
            }
        }
        // A fresh snapshot after the loop reflects every send made above.
        return ReadProgress();
    }

    /// <summary>Ejecuta la compuerta pendiente usando el transporte fijado en la candidatura.</summary>
    internal async Task<GeneralSatSubmissionCycle> SubmitPendingAsync(
        GeneralSatAuthenticatedTransport transport,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        cancellation.ThrowIfCancellationRequested();
        // Carries the failure from the first session that ended NotSent; stays null when every
        // session got past sending or none ran.
        string? beforeSend = null;
        // As in the other overload, a Rejected305 anywhere returns current progress and a null
        // failure without sending.
        if (ReadProgress().Any(result => result.State == GeneralSatRequestState.Rejected305))
        {
            return new GeneralSatSubmissionCycle(ReadProgress(), null);
        }

        foreach (var query in store.Open(jobId).Queries)
        {
            cancellation.ThrowIfCancellationRequested();
            using var lease = TryLease(query);
            if (lease is null || Read(query).State != GeneralSatRequestState.NotAttempted)
            {
                continue;
            }

            if (!SatBatchNetworkScope.Allows(query.CriteriaHash) ||
                !SatIndividualQueryScope.Allows(query.CriteriaHash))
            {
                continue;
            }

            if (store.Active is not null)
            {
                AcceptedSatRequestStore.EnsureProtectionAvailable();
            }

            var criteria = SatMassDownloadRequest.FromQuery(query);
            using var session = new ExperimentalSubmissionSession(
                criteria, transport.SubmitPreparedAsync,
                new SubmissionAttemptJournal(JournalPath(query)));
            session.ConfirmConsent();
            ExperimentalExchangeResult<ExperimentalSubmission> result;
            try
            {
                result = await session.SubmitAsync(cancellation).ConfigureAwait(false);
            }
            finally
            {
                RecordSend(query, session.State);
            }

            // NotSent after SubmitAsync means the request never left; the loop stops there and
            // carries result.Failure into the cycle instead of trying later queries.
            if (session.State == SubmissionSessionState.NotSent)
            {
                beforeSend = result.Failure;
                break;
            }

            // After a real send, a 305 on this query ends the loop as in the other overload.
            if (Read(query).State == GeneralSatRequestState.Rejected305)
            {
                break;
            }
        }

        return new GeneralSatSubmissionCycle(ReadProgress(), beforeSend);
    }

    /// <summary>Deja listos los 305 confirmados sin necesidad de la ventana de transporte.</summary>
    internal IReadOnlyList<SatDownloadDirection> PrepareRejected305(
        bool confirmed, string reviewedCertificateHash,
        CancellationToken cancellation = default)
    {
        // The caller must pass true explicitly before any query is touched.
        if (!confirmed)
        {
            throw new InvalidOperationException(
                "Confirma la recuperación del rechazo 305 antes de preparar.");
        }

        var prepared = new List<SatDownloadDirection>();
        foreach (var query in store.Open(jobId).Queries)
        {
            cancellation.ThrowIfCancellationRequested();
            // Unlike the submit loops, a busy query throws instead of being skipped; queries
            // prepared earlier in the loop stay prepared.
            using var lease = TryLease(query)
                ?? throw new IOException(
                    "Otra sesión está usando este trabajo; no se preparó esta consulta.");
            if (Read(query).State != GeneralSatRequestState.Rejected305)
            {
                continue;
            }

            var packageRoot = SubmissionStoragePath.Check(Path.Combine(
                store.Root, "Packages", query.CriteriaHash));
            // A non-empty package folder stops preparation with an exception instead of skipping
            // the query.
            if (Directory.Exists(packageRoot) && Directory.EnumerateFileSystemEntries(packageRoot).Any())
            {
                throw new InvalidOperationException(
                    "Hay evidencia de paquetes; conserva el trabajo para revisión.");
            }

            // The new attempt records the reviewed certificate hash and the current UTC time.
            SubmissionAttemptHistory.Prepare(AttemptBasis(query), query,
                reviewedCertificateHash, DateTimeOffset.UtcNow, cancellation);
            prepared.Add(query.Direction);
        }

        // Finding no Rejected305 query is an error, so a normal return always lists at least one
        // prepared direction.
        if (prepared.Count == 0)
        {
            throw new InvalidOperationException("No hay un rechazo 305 recuperable; no se cambió el intento.");
        }

        return prepared.AsReadOnly();
    }

    /// <summary>Consulta las terminales aceptadas sin abrir red ni credenciales autenticadas.</summary>
    private TerminalRetryCandidate? InspectAcceptedTerminal(SatDownloadQuery query)
    {
        var memory = store.Active;
        // Only with active memory and only for metadata queries covering every document state with
        // no folio; any other query gets null and falls back to the journal-based inspection.
        if (memory is null ||
            query.Content != SatDownloadContent.Metadata ||
            query.State != SatRequestedDocumentState.Todos || query.Folio is not null)
        {
            return null;
        }

        var accepted = new AcceptedSatRequestStore(store.SharedRoot).ReadState(query);
        // A missing accepted state or one in the Sending phase gives no candidate.
        if (accepted is null || accepted.RetryPhase == "Sending")
        {
            return null;
        }

        // The verification history is keyed by the current journal path plus ".verification", so
        // it follows JournalPath's choice between the history path and a retry journal.
        var history = memory.History(JournalPath(query) + ".verification", accepted.Request);
        SatDownloadVerification? response = null;
        var attempt = history.Latest;
        // Only the latest attempt is used, and only when it carries no Failure.
        if (attempt is { Failure: null })
        {
            response = attempt.Response;
        }

        // A candidate needs code "5000", a RawState of 4, 5 or 6, zero CFDI and no package ids in
        // the latest response, and no earlier attempt in the history that reported CFDI or
        // packages.
        if (response?.Code != "5000" || response.RawState is not (4 or 5 or 6) ||
            response.CfdiCount != 0 || response.PackageIds.Count != 0 ||
            history.Attempts.Any(a => a.Response?.CfdiCount > 0 ||
                a.Response?.PackageIds.Count > 0))
        {
            return null;
        }

        // Proof is "ASR2:" plus uppercase hex SHA-256 of "hash|requestId|RawState|completed time
        // in round-trip format"; PrepareTerminalRetry recomputes it, so a change in any of those
        // fields since listing is detected.
        var origin = accepted.Request.CreateHistory().RequestId;
        var evidence = $"{query.CriteriaHash}|{origin}|{response.RawState}|{history.Latest.CompletedUtc:O}";
        var proof = "ASR2:" + Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(evidence)));
        // Attempt number 0 marks this accepted-terminal kind; the other kind takes its number from
        // the attempt history.
        return new TerminalRetryCandidate(query, 0, proof);
    }

    internal IReadOnlyList<TerminalRetryCandidate> ReadTerminalRetryCandidates()
    {
        var candidates = new List<TerminalRetryCandidate>();
        // Sólo el primario es ejecutable: los espejos no deben bloquearlo ni
        // hacerlo aparecer en esta acción.
        var primary = store.OpenPrimary(jobId, false);
        foreach (var query in primary.Queries
            .Where(q => !SatFragmentPlanner.IsSuperseded(store, jobId, q)))
        {
            // A busy query is left out of the list without any error.
            using var lease = TryLease(query);
            if (lease is null)
            {
                continue;
            }

            try
            {
                var packageRoot = SubmissionStoragePath.Check(Path.Combine(
                    store.Root, "Packages", query.CriteriaHash));
                // A file at the package path, or a non-empty package folder, keeps the query off
                // the list.
                if (File.Exists(packageRoot) || Directory.Exists(packageRoot) &&
                    Directory.EnumerateFileSystemEntries(packageRoot).Any())
                {
                    continue;
                }

                // An accepted-terminal candidate takes precedence; the journal-based inspection
                // below runs only when it returns null.
                var accepted = InspectAcceptedTerminal(query);
                if (accepted is not null)
                {
                    candidates.Add(accepted);
                    continue;
                }

                // Una solicitud visible puede tener otro intento activo: permanecer
                // en el preparado y sondear sólo ese descriptor.
                var attempt = SubmissionAttemptHistory.Resolve(AttemptBasis(query), query);
                candidates.Add(TerminalSubmissionRecovery.Inspect(
                    attempt.Path, query, attempt.Number));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                InvalidOperationException or System.Security.Cryptography.CryptographicException or
                ArgumentException or UnauthorizedAccessException)
            {
                // Sin evidencia consistente no hay recurso seguro que confirmar.
            }
        }
        // Queries that threw one of the caught types are missing from the list, not reported.
        return candidates.AsReadOnly();
    }

    internal bool PrepareTerminalRetry(TerminalRetryCandidate candidate, string reason,
        CancellationToken cancellation = default)
    {
        // Run locks for the whole saved job come first, then the per-query lease; both stay held
        // until the method returns.
        var saved = store.OpenPrimary(jobId, false);
        using var runLocks = SatDesktopDownload.AcquireRunLocks(store, saved);
        // The candidate must match a saved query by hash and by requester RFC; SingleOrDefault
        // also throws if two saved queries share the hash.
        var current = saved.Queries.SingleOrDefault(q => q.CriteriaHash == candidate.Query.CriteriaHash)
            ?? throw new InvalidOperationException("La consulta no pertenece al trabajo seleccionado.");
        if (current.RequesterRfc != candidate.Query.RequesterRfc)
        {
            throw new InvalidOperationException("La consulta no pertenece al trabajo seleccionado.");
        }
        cancellation.ThrowIfCancellationRequested();
        using var lease = TryLease(current)
            ?? throw new IOException(
                "Otra operación está usando esta consulta; no se preparó otro intento.");
        var finalRoot = SubmissionStoragePath.Check(Path.Combine(
            store.Root, "Packages", current.CriteriaHash));
        // The same package test as the listing, rechecked under the locks, but here it throws.
        if (File.Exists(finalRoot) || Directory.Exists(finalRoot) &&
            Directory.EnumerateFileSystemEntries(finalRoot).Any())
        {
            throw new InvalidOperationException(
                "Hay evidencia de paquetes; conserva el trabajo para revisión.");
        }

        // An "ASR2:" proof sends the candidate down the accepted-request route; any other proof
        // goes to TerminalSubmissionRecovery.
        if (candidate.Proof.StartsWith("ASR2:", StringComparison.Ordinal))
        {
            var accepted = new AcceptedSatRequestStore(store.SharedRoot);
            // A retry already Armed returns false without changing anything.
            if (accepted.ReadState(current)?.RetryPhase == "Armed")
            {
                return false;
            }

            // The proof is recomputed under the locks and must match exactly what was listed.
            if (InspectAcceptedTerminal(current)?.Proof != candidate.Proof)
            {
                throw new InvalidDataException(
                    "El estado SAT cambió desde la preparación; consulta el folio de nuevo.");
            }

            var requestId = accepted.Read(current)?.CreateHistory().RequestId
                ?? throw new InvalidDataException("Falta el folio aceptado.");

            var memory = store.Active;
            if (memory is not null)
            {
                // A unique journal path is built from the base journal and a random GUID; the link
                // stores it with the current accepted id, so JournalPath switches to it only after
                // the store reports Armed, Sending or a different id.
                var freshPath = SubmissionStoragePath.Check(
                    BaseJournalPath(current) + ".accepted-" + Guid.NewGuid().ToString("N"));
                memory.Put(RetryJournalKey(current),
                    new AcceptedRetryJournal(freshPath, requestId), true);
            }

            // The link is stored before PrepareRetry runs; the method returns PrepareRetry's
            // result.
            return accepted.PrepareRetry(current, requestId);
        }

        // Journal-based candidates are prepared against the current attempt basis with the reason
        // and the current UTC time.
        return TerminalSubmissionRecovery.Prepare(AttemptBasis(current), candidate, reason,
            DateTimeOffset.UtcNow, cancellation);
    }

    /// <summary>Localiza intentos sin respuesta confirmada; no hace ninguna llamada.</summary>
    internal IReadOnlyList<UnconfirmedRetryCandidate> ReadUnconfirmedRetryCandidates()
    {
        var candidates = new List<UnconfirmedRetryCandidate>();
        var primary = store.OpenPrimary(jobId, false);
        // Only non-superseded metadata queries are considered.
        foreach (var query in primary.Queries
            .Where(q => q.Content == SatDownloadContent.Metadata &&
                !SatFragmentPlanner.IsSuperseded(store, jobId, q)))
        {
            using var lease = TryLease(query);
            if (lease is null)
            {
                continue;
            }

            try
            {
                // Read runs under the lease; only an Unconfirmed query can become a candidate.
                if (Read(query).State != GeneralSatRequestState.Unconfirmed)
                {
                    continue;
                }

                // Package evidence throws here, is caught below, and leaves the query off the
                // list.
                EnsureNoPackages(query);
                candidates.Add(ExplicitSubmissionExecution.Inspect(JournalPath(query), query));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                InvalidOperationException or System.Security.Cryptography.CryptographicException or
                ArgumentException or UnauthorizedAccessException)
            {
                // Sin evidencia firmada y sellada no hay derecho a la repetición acotada.
            }
        }
        return candidates.AsReadOnly();
    }

    private void EnsureNoPackages(SatDownloadQuery query)
    {
        // Either a file at the package path or any entry inside the folder counts as package
        // evidence.
        var packageRoot = SubmissionStoragePath.Check(Path.Combine(
            store.Root, "Packages", query.CriteriaHash));
        if (File.Exists(packageRoot) || Directory.Exists(packageRoot) &&
            Directory.EnumerateFileSystemEntries(packageRoot).Any())
        {
            throw new InvalidOperationException(
                "Hay evidencia de paquetes; conserva el trabajo para revisión.");
        }
    }

    /// <summary>Localiza respuestas confirmadas sin seguimiento; no hace ninguna llamada.</summary>
    internal IReadOnlyList<ConfirmedResponseRetryCandidate> ReadConfirmedResponseRetryCandidates()
    {
        var candidates = new List<ConfirmedResponseRetryCandidate>();
        var primary = store.OpenPrimary(jobId, false);
        foreach (var query in primary.Queries
            .Where(q => q.Content == SatDownloadContent.Metadata &&
                !SatFragmentPlanner.IsSuperseded(store, jobId, q)))
        {
            using var lease = TryLease(query);
            if (lease is null)
            {
                continue;
            }

            try
            {
                // Only a recorded response other than 305 with no failure reads as
                // ResponseWithoutTracking.
                if (Read(query).State != GeneralSatRequestState.ResponseWithoutTracking)
                {
                    continue;
                }

                EnsureNoPackages(query);
                candidates.Add(
                    ExplicitSubmissionExecution.InspectConfirmedResponse(JournalPath(query), query));
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                InvalidOperationException or System.Security.Cryptography.CryptographicException or
                ArgumentException or UnauthorizedAccessException)
            {
                // Sin la respuesta confirmada no existe derecho a solicitar otra.
            }
        }
        return candidates.AsReadOnly();
    }

    internal bool PrepareConfirmedResponseRetry(
        ConfirmedResponseRetryCandidate candidate,
        CancellationToken cancellation = default)
    {
        var saved = store.OpenPrimary(jobId, false);
        using var runLocks = SatDesktopDownload.AcquireRunLocks(store, saved);
        var current = saved.Queries.SingleOrDefault(q =>
            q.CriteriaHash == candidate.Query.CriteriaHash &&
            q.Content == SatDownloadContent.Metadata)
            ?? throw new InvalidOperationException("La consulta no pertenece al trabajo seleccionado.");
        cancellation.ThrowIfCancellationRequested();
        using var lease = TryLease(current)
            ?? throw new IOException(
                "Otra operación está usando esta consulta; no se preparó otro intento.");
        // A different JournalPath now, such as a retry journal taking over, means the candidate is
        // stale, so false is returned with no change.
        if (JournalPath(current) != candidate.JournalPath)
        {
            return false;
        }

        // The state is rechecked under the lease; a changed state throws instead of returning
        // false.
        if (Read(current).State != GeneralSatRequestState.ResponseWithoutTracking)
        {
            throw new InvalidOperationException(
                "La consulta ya no tiene un rechazo confirmado sin seguimiento.");
        }

        EnsureNoPackages(current);
        // Item1 of the shared resolution goes to the prepare step along with the base journal
        // path.
        var resolved = ExplicitSubmissionExecution.ResolveShared(
            store, jobId, BaseJournalPath(current), current);
        return ExplicitSubmissionExecution.PrepareConfirmedResponse(
            store.Root, resolved.Item1, BaseJournalPath(current), candidate, cancellation);
    }

    internal bool PrepareUnconfirmedRetry(UnconfirmedRetryCandidate candidate, string reason,
        CancellationToken cancellation = default)
    {
        var saved = store.OpenPrimary(jobId, false);
        using var runLocks = SatDesktopDownload.AcquireRunLocks(store, saved);
        var current = saved.Queries.SingleOrDefault(q =>
            q.CriteriaHash == candidate.Query.CriteriaHash &&
            q.Content == SatDownloadContent.Metadata)
            ?? throw new InvalidOperationException("La consulta no pertenece al trabajo seleccionado.");
        cancellation.ThrowIfCancellationRequested();
        using var lease = TryLease(current)
            ?? throw new IOException(
                "Otra operación está usando esta consulta; no se preparó otro intento.");
        // Same staleness test as the confirmed-response prepare: a changed journal path returns
        // false.
        if (JournalPath(current) != candidate.JournalPath)
        {
            return false;
        }

        // The attempt must still read Unconfirmed under the lease; otherwise the caller is told to
        // review its current state.
        if (Read(current).State != GeneralSatRequestState.Unconfirmed)
        {
            throw new InvalidOperationException(
                "El intento ya no es un envío sin acuse; revisa su estado actual.");
        }

        EnsureNoPackages(current);
        var resolved = ExplicitSubmissionExecution.ResolveShared(
            store, jobId, BaseJournalPath(current), current);
        // The reason is passed on with the candidate to the prepare step.
        return ExplicitSubmissionExecution.Prepare(
            store.Root, resolved.Item1, BaseJournalPath(current), candidate, reason, cancellation);
    }

    /// <summary>
    /// Fixed text with no job id, paths or credentials.
    /// </summary>
    public override string ToString() => "Coordinador de solicitudes pendientes (sin credenciales ni transporte predeterminado)";

    /// <summary>Enlace que nunca conserva la carpeta de trabajo ni la credencial.</summary>
    private sealed record AcceptedRetryJournal(string Path, string PriorAcceptedId);
}
