/*
 * Tracks the verification history of each already-submitted download request in one job and turns
 * the latest recorded attempt into a tracking state with an optional next-check time. Read gets
 * the submission, loads its history from the store's Active object when one is set, or else from
 * an encrypted file beside the submission journal, and passes it to Status. CheckCycleAsync leases
 * each query, reads it again, skips any query that is not due, calls the supplied verify delegate
 * once, and records and saves the attempt before moving on. When a polling gate is supplied, it
 * orders the queries, can hold them until later and limits how many checks one cycle makes.
 */
using ControlCfdiFiscal.Core;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services;

internal sealed class GeneralSatVerificationCoordinator
{
    private readonly GeneralSatJobStore store;
    private readonly string jobId;
    private readonly GeneralSatSubmissionCoordinator submissions;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly SatPollingGate? polling;
    /// <summary>
    /// Used only when the store has no Active object; histories then live on disk under paths built
    /// by PathFor.
    /// </summary>
    private readonly EncryptedVerificationHistoryStore histories = new();

    internal GeneralSatVerificationCoordinator(
        GeneralSatJobStore store,
        string jobId,
        Func<DateTimeOffset>? utcNow = null,
        SatPollingGate? polling = null)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.jobId = jobId;
        // Built from the same store and jobId, so journal paths and leases match the ones the
        // submission side uses.
        submissions = new GeneralSatSubmissionCoordinator(store, jobId);
        // An injectable clock, so tests can fix time; by default it reads the current UTC time.
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        this.polling = polling;
    }

    /// <summary>
    /// The history path is the submission journal path plus ".verification", checked by
    /// SubmissionStoragePath.
    /// </summary>
    private string PathFor(SatDownloadQuery query)
        => SubmissionStoragePath.Check(submissions.JournalPath(query) + ".verification");

    private SatVerificationHistory Load(SatDownloadQuery query, SatVerificationRequest request)
    {
        var path = PathFor(query);
        var memory = store.Active;
        // With an Active object the disk is never touched, including the leftover-file check
        // below.
        if (memory is not null)
            return memory.History(path, request);
        // A ".next" file or directory, or its ".v77wait" companion, means a Save stopped between
        // writing and moving. Loading refuses to pick one and throws InvalidDataException, which
        // Read turns into Damaged.
        if (File.Exists(path + ".next") || Directory.Exists(path + ".next") || File.Exists(path + ".next.v77wait"))
            throw new InvalidDataException("Existe una verificación pendiente de publicación; conserva ambos archivos para revisión.");
        // The fresh history supplies RequestId and RequesterRfc for Load, and is returned as is
        // when nothing has been stored yet.
        var empty = request.CreateHistory();
        return File.Exists(path) || Directory.Exists(path)
            ? histories.Load(path, empty.RequestId, empty.RequesterRfc)
            : empty;
    }

    private void Save(SatDownloadQuery query, SatVerificationHistory history)
    {
        var path = PathFor(query);
        var memory = store.Active;
        if (memory is not null)
        {
            memory.Put(path, history, replace: true);
            return;
        }
        // The history is written to ".next" first and then moved over the old file with overwrite,
        // so the final path holds either the old history or the complete new one.
        var next = SubmissionStoragePath.Check(path + ".next");
        histories.Save(next, history);
        SubmissionStoragePath.Check(path);
        SubmissionStoragePath.Check(next);
        File.Move(next, path, true);
        // A ".v77wait" companion of the ".next" file is moved along so it ends up beside the final
        // path.
        if (File.Exists(next + ".v77wait"))
            File.Move(SubmissionStoragePath.Check(next + ".v77wait"),
                SubmissionStoragePath.Check(path + ".v77wait"), true);
    }

    /// <summary>
    /// A forced state skips the history completely; a history with no latest attempt yields
    /// ReadyToCheck.
    /// </summary>
    private GeneralSatTrackingProgress Status(SatDownloadQuery query,
        SatVerificationHistory? history, GeneralSatTrackingState? forced = null)
    {
        if (forced is not null) return Report(forced.Value, null, null);
        var last = history?.Latest;
        if (last is null) return Report(GeneralSatTrackingState.ReadyToCheck, null, null);
        // Without a gate the delay steps with the attempt count: 1 gives 30 s, 2 gives 60 s, 3
        // gives 120 s, 4 or more give 300 s. With a gate, a success uses the attempt count, and a
        // failure uses the run of trailing failures; for example, attempts ok, fail, fail give 2.
        var delay = polling is null
            ? history!.Attempts.Count switch {1 => 30, 2 => 60, 3 => 120, _ => 300}
            : last.Failure is null
                ? SatPollingPolicy.NormalSeconds(history!.Attempts.Count, SatPollingPolicy.NormalCapSeconds)
                : SatPollingPolicy.ErrorSeconds(Enumerable.Reverse(history!.Attempts)
                    .TakeWhile(a => a.Failure is not null).Count());
        // Clamped so that AddSeconds cannot pass DateTimeOffset.MaxValue.
        var normal = last.CompletedUtc > DateTimeOffset.MaxValue.AddSeconds(-delay)
            ? DateTimeOffset.MaxValue
            : last.CompletedUtc.AddSeconds(delay);
        // A server retry time replaces the computed one only when it is later.
        if (last.RetryNotBeforeUtc is { } retryAfter && retryAfter > normal) normal = retryAfter;
        if (last.Failure is not null)
        {
            // Only these failure codes are retried, and only while attempts stay below
            // MaxAttempts. Any other code, such as "FALLO_VERIFICACION" recorded by the cycle,
            // gives NeedsReview with no due time.
            var transient = last.Failure is "ERROR_RED" or "ERROR_LECTURA" or "TIEMPO_AGOTADO"
                or "CANCELADO_POR_USUARIO" or "HTTP_429" or "HTTP_503";
            var fresh = transient && history!.Attempts.Count < SatVerificationHistory.MaxAttempts;
            return Report(fresh ? GeneralSatTrackingState.RetryLater : GeneralSatTrackingState.NeedsReview,
                fresh ? normal : null, null);
        }
        // A latest attempt with no failure is read as carrying a response.
        var response = last.Response!;
        // An outer code other than "5000" goes to review, whatever the request state.
        if (response.Code != "5000") return Report(GeneralSatTrackingState.NeedsReview, null, null);
        if (response.State == SatDownloadRequestState.Vencida)
            return Report(GeneralSatTrackingState.Expired, null, null);
        // This check must come before the generic Rechazada branch. A rejection with request code
        // "5004" and no packages counts as Empty with count 0, not as Rejected.
        if (response.State == SatDownloadRequestState.Rechazada && response.Code == "5000"
            && response.RequestCode == "5004" && response.PackageIds.Count == 0)
            return Report(GeneralSatTrackingState.Empty, null, 0);
        if (response.State == SatDownloadRequestState.Rechazada)
            return Report(GeneralSatTrackingState.Rejected, null, null);
        if (response.State == SatDownloadRequestState.Error)
            return Report(GeneralSatTrackingState.Error, null, null);
        // The states below also require a request code of "5000".
        if (response.RequestCode != "5000")
            return Report(GeneralSatTrackingState.NeedsReview, null, null);
        if (response.State == SatDownloadRequestState.Terminada)
        {
            // Count and packages must agree: 0 and none gives Empty, both positive gives
            // PackagesAvailable, and a mismatch such as count 3 with no packages goes to review.
            if (response.CfdiCount == 0 && response.PackageIds.Count == 0)
                return Report(GeneralSatTrackingState.Empty, null, 0);
            if (response.CfdiCount > 0 && response.PackageIds.Count > 0)
                return Report(GeneralSatTrackingState.PackagesAvailable, due: null, response.CfdiCount, response.PackageIds);
            return Report(GeneralSatTrackingState.NeedsReview, null, null);
        }
        // An accepted or in-process request waits until the computed time while attempts are below
        // MaxAttempts, and after that it needs review.
        if (response.State is SatDownloadRequestState.Aceptada or SatDownloadRequestState.EnProceso
            && response.PackageIds.Count == 0)
            return Report(history!.Attempts.Count < SatVerificationHistory.MaxAttempts ? GeneralSatTrackingState.Waiting : GeneralSatTrackingState.NeedsReview,
                history.Attempts.Count < SatVerificationHistory.MaxAttempts ? normal : null, null);
        return Report(GeneralSatTrackingState.NeedsReview, null, null);

        // Works out the diagnostic reason, lets an explicit resume context and then the polling
        // gate push the due time back, builds the progress and snapshots it.
        GeneralSatTrackingProgress Report(GeneralSatTrackingState state,
            DateTimeOffset? due = null, int? count = null, IReadOnlyList<string>? packages = null)
        {
            // A due time equal to the latest RetryNotBeforeUtc is attributed to the server; any
            // other due time is attributed to normal polling or to failure backoff.
            var reason = state switch {
                GeneralSatTrackingState.Busy => SatParameterDiagnostics.Reason.SharedBudgetHold,
                GeneralSatTrackingState.AwaitingReceipt => SatParameterDiagnostics.Reason.AwaitingReceipt,
                _ when due is null => SatParameterDiagnostics.Reason.None,
                _ when due == history?.Latest?.RetryNotBeforeUtc => SatParameterDiagnostics.Reason.ServerRetryAfter,
                _ => history?.Latest?.Failure is null
                    ? SatParameterDiagnostics.Reason.NormalPolling : SatParameterDiagnostics.Reason.FailureBackoff,
            };
            // For actionable states, a resume context sets the due time. A later failure backoff
            // wins over it, and a due time in the future turns ReadyToCheck into Waiting.
            var explicitResume = SatExplicitResumeContext.Current;
            if (explicitResume is not null &&
                state is GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting or GeneralSatTrackingState.RetryLater)
            {
                var resumedDue = explicitResume.NextDue(query.CriteriaHash, query.RequesterRfc,
                    history?.Attempts.Count ?? 0, history?.Latest?.CompletedUtc, history?.Latest?.RetryNotBeforeUtc);
                reason = SatParameterDiagnostics.Reason.ExplicitResume;
                if (history?.Latest?.Failure is not null && due > resumedDue)
                {
                    resumedDue = due;
                    reason = SatParameterDiagnostics.Reason.FailureBackoff;
                }
                due = resumedDue;
                if (due > utcNow() && state == GeneralSatTrackingState.ReadyToCheck)
                    state = GeneralSatTrackingState.Waiting;
            }
            // A per-RFC hold that is in the future and later than the current due time replaces
            // it. ReadyToCheck becomes Waiting, and the other states keep their value.
            if (polling is not null &&
                state is GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting or GeneralSatTrackingState.RetryLater)
            {
                var hold = polling.NotBefore(query.RequesterRfc);
                if (hold > utcNow() && (due is null || hold > due))
                {
                    due = hold;
                    state = state == GeneralSatTrackingState.ReadyToCheck ? GeneralSatTrackingState.Waiting : state;
                    reason = SatParameterDiagnostics.Reason.SharedBudgetHold;
                }
            }
            var progress = new GeneralSatTrackingProgress(query.CriteriaHash, query.Direction, query.Content,
                state, history?.Attempts.Count ?? 0, due, count, packages) {
                LastCheckUtc = history?.Latest?.CompletedUtc,
                RequestCode = history?.Latest?.Response?.RequestCode,
                Code = history?.Latest?.Response?.Code,
                RawState = history?.Latest?.Response?.RawState
            };
            // Every progress this method builds is snapshotted together with the reason chosen for
            // it.
            SatParameterDiagnostics.Snapshot(jobId, query, history, progress, reason);
            return progress;
        }
    }

    /// <summary>
    /// A submission that is not awaiting verification, or has no verification request, gives no
    /// request or history. Its state is Damaged when the submission is damaged, otherwise
    /// AwaitingReceipt.
    /// </summary>
    internal (SatVerificationRequest? Request, SatVerificationHistory? History, GeneralSatTrackingProgress Progress)
        Read(SatDownloadQuery query)
    {
        var submission = submissions.Read(query);
        if (submission.State != GeneralSatRequestState.AwaitingVerification || submission.Verification is null)
            return (null, null, Status(query, null, submission.State == GeneralSatRequestState.Damaged
                ? GeneralSatTrackingState.Damaged : GeneralSatTrackingState.AwaitingReceipt));
        try
        {
            var history = Load(query, submission.Verification);
            return (submission.Verification, history, Status(query, history));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            // Load failures of these listed kinds become Damaged; any other exception propagates
            // to the caller.
            return (null, null, Status(query, null, GeneralSatTrackingState.Damaged));
        }
    }

    internal IReadOnlyList<GeneralSatTrackingProgress> ReadProgress()
    {
        var result = new List<GeneralSatTrackingProgress>();
        foreach (var query in store.Open(jobId).Queries)
        {
            // The lease stays held while the query is read and is released at the end of each
            // iteration; a query whose lease cannot be taken is reported as Busy and is not read.
            using var lease = submissions.TryLease(query);
            result.Add(lease is null
                ? Status(query, null, GeneralSatTrackingState.Busy)
                : Read(query).Progress);
        }
        return result.AsReadOnly();
    }

    internal async Task<IReadOnlyList<GeneralSatTrackingProgress>> CheckDueAsync(
        Func<SatVerificationRequest, CancellationToken, Task<SatVerificationAttempt>> verify,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(verify);
        // The plain verify delegate is wrapped so the send callback runs just before it is called.
        // Only Progress is returned, and the scheduler signal is dropped.
        return (await CheckCycleAsync((request, beforeSend, token) => { beforeSend(); return verify(request, token); },
            cancellation).ConfigureAwait(false)).Progress;
    }

    internal Task<GeneralSatTrackingCycle> CheckDueAsync(GeneralSatAuthenticatedTransport transport,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // The transport method receives the send callback itself, along with the request and
        // token.
        return CheckCycleAsync(transport.VerifyPreparedAsync, cancellation);
    }

    private async Task<GeneralSatTrackingCycle> CheckCycleAsync(
        Func<SatVerificationRequest, Action, CancellationToken, Task<SatVerificationAttempt>> verify,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        string? schedulerSignal = null;
        var verifiedQueries = 0;
        // Without a gate every key is 0, and because OrderBy is stable the store's order is kept.
        foreach (var query in store.Open(jobId).Queries.OrderBy(q => polling?.Order(q.CriteriaHash) ?? 0))
        {
            cancellation.ThrowIfCancellationRequested();
            if (!SatBatchNetworkScope.Allows(query.CriteriaHash)
                || !SatIndividualQueryScope.Allows(query.CriteriaHash)) continue;
            using var lease = submissions.TryLease(query);
            if (lease is null) continue;
            // Read runs again under the lease, so the state checked here is current.
            var loaded = Read(query);
            if (loaded.Request is null || loaded.History is null
                || loaded.Progress.State is not (GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting
                    or GeneralSatTrackingState.RetryLater)) continue;
            var queriedFrom = utcNow().ToUniversalTime();
            if (loaded.Progress.NextCheckUtc is { } futureDue && queriedFrom < futureDue) continue;
            // Each query must get a slot from the gate. Without a gate, an explicit resume
            // context, if present, can refuse the query instead.
            if (polling is not null &&
                !polling.TryAcquire(query.RequesterRfc, query.CriteriaHash, queriedFrom, out _)) continue;
            if (polling is null)
            {
                var resumed = SatExplicitResumeContext.Current;
                if (resumed is not null && !resumed.TryAcquire(query.RequesterRfc,
                    query.CriteriaHash, queriedFrom, out _)) continue;
            }
            // The callback sets send and throws on a second call. An exception raised before the
            // callback ran does not match the catch filter, so it propagates and nothing is
            // recorded.
            var send = false;
            SatVerificationAttempt? response;
            try
            {
                response = await verify(loaded.Request, () => {
                    cancellation.ThrowIfCancellationRequested();
                    if (send) throw new InvalidOperationException("La verificación sólo permite un intento por ciclo.");
                    send = true;
                }, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (send)
            {
                // A cancellation from this token maps to "CANCELADO_POR_USUARIO", any other
                // cancellation to "TIEMPO_AGOTADO", HttpRequestException to "ERROR_RED",
                // IOException to "ERROR_LECTURA", and everything else to "FALLO_VERIFICACION".
                var reason = exception is OperationCanceledException ? cancellation.IsCancellationRequested
                    ? "CANCELADO_POR_USUARIO" : "TIEMPO_AGOTADO"
                    : exception is HttpRequestException ? "ERROR_RED" : exception is IOException ? "ERROR_LECTURA" : "FALLO_VERIFICACION";
                var failedUtc = utcNow().ToUniversalTime();
                // If the clock moved backwards during the call, the method throws instead of
                // storing an interval that ends before it starts.
                if (failedUtc < queriedFrom) throw new InvalidOperationException(
                    "El reloj cambió durante la consulta; no se guardó una fecha inventada.");
                // The failure is saved before the rethrow, so the next Status computes backoff
                // from it.
                loaded.History.Record(loaded.Request.BindAttempt(queriedFrom, failedUtc, null, reason));
                Save(query, loaded.History);
                throw;
            }
            // A verify that never signalled a send must return a failure with no response. That
            // failure becomes the scheduler signal and ends the cycle.
            if (!send)
            {
                cancellation.ThrowIfCancellationRequested();
                if (response?.Failure is null || response.Response is not null)
                    throw new InvalidDataException("Verificación sin inicio de envío ni fallo previo válido.");
                schedulerSignal = response.Failure;
                break;
            }
            var queriedTo = utcNow().ToUniversalTime();
            // The attempt's start and end times must fall within the interval measured around the
            // call.
            if (response is null || response.StartedUtc < queriedFrom || response.CompletedUtc > queriedTo)
                throw new InvalidDataException("El intento no corresponde al intervalo de esta consulta.");
            loaded.History.Record(response);
            Save(query, loaded.History);
            // The trace is written only after the history has been saved.
            SatFollowUpTrace.Record(store, jobId, query, response);
            cancellation.ThrowIfCancellationRequested();
            // With a gate, reaching ChecksPerCycle completed verifications ends the slice for that
            // RFC and stops the loop.
            if (polling is not null && ++verifiedQueries >= SatPollingPolicy.ChecksPerCycle)
            {
                polling.EndSlice(query.RequesterRfc, utcNow());
                break;
            }
        }
        // Progress is read again for every query, so the cycle returns the states as they stand
        // after the checks.
        return new GeneralSatTrackingCycle(ReadProgress(), schedulerSignal);
    }

    public override string ToString() => "Coordinador local de seguimiento SAT (sin transporte predeterminado)";
}
