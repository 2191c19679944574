/*
 * Exclusive file locks, a single-worker queue and a progress merge work together to publish local
 * output for SAT download jobs. A lease locks one lock file under the store and one under the
 * output directory, retrying while another process holds them. The queue keeps at most one pending
 * request per job and runs them one at a time through the injected publish delegate, then hands
 * each outcome to the completion callback. Stamps computed from workflow and availability state
 * let the queue skip requests it has already seen. Merge folds an outcome into batch progress, and
 * the single-batch driver runs one XML-only job through a cycle loop.
 */
using ControlCfdiFiscal.Core;



namespace ControlCfdiFiscal.Services;



/// <summary>Exclusive publication lock over the store and output directories.</summary>
internal sealed class SatPublicationLease : IDisposable
{
    /// <summary>
    /// Open lock streams held by this lease; each stays open with FileShare.None until Dispose
    /// releases it.
    /// </summary>
    private readonly List<FileStream> held = [];

    internal static SatPublicationLease Acquire(
        string store,
        string output,
        CancellationToken token)
    {
        var lease = new SatPublicationLease();
        FileStream? sentinel = null;
        var expected = SubmissionStoragePath.Check(
            Path.Combine(output, "Publication-V77.lock"));
        try
        {
            // The two lock paths are deduplicated case-insensitively, so one shared directory is
            // locked only once. They are sorted so every caller takes the locks in the same order,
            // which keeps two processes from each holding one lock while waiting on the other.
            foreach (var path in new[]
                {
                    Path.Combine(store, "Publication-V77.lock"),
                    Path.Combine(output, "Publication-V77.lock")
                }.Select(SubmissionStoragePath.Check)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // OpenOrCreate leaves existing lock files in place; exclusivity comes from
                        // the share mode, not from the file's contents.
                        var stream = new FileStream(path, FileMode.OpenOrCreate,
                            FileAccess.ReadWrite, FileShare.None);
                        lease.held.Add(stream);
                        if (StringComparer.OrdinalIgnoreCase.Equals(path, expected))
                            sentinel = stream;
                        break;
                    }
                    catch (IOException ex) when ((ex.HResult & 0xffff)
                                                 is 32 or 33)
                    {
                        // The low 16 bits of HResult hold the Win32 error, and 32 and 33 are the
                        // sharing and lock violations. The loop waits up to 100 ms and retries,
                        // but returns early and throws as soon as the token is cancelled.
                        if (token.WaitHandle.WaitOne(100))
                            token.ThrowIfCancellationRequested();
                    }
                }
            }

            // An empty sentinel in the output directory is marked hidden.
            if (sentinel is { Length: 0 })
            {
                try
                {
                    // Hiding is cosmetic: attribute calls that fail with IO, access or support
                    // errors are ignored, and the lease is still returned.
                    var attributes = File.GetAttributes(sentinel.SafeFileHandle);
                    if ((attributes & FileAttributes.Hidden) == 0)
                        File.SetAttributes(sentinel.SafeFileHandle,
                            (attributes & ~FileAttributes.Normal) |
                            FileAttributes.Hidden);
                }
                catch (Exception ex) when (ex is
                    IOException or UnauthorizedAccessException
                    or NotSupportedException)
                {
                }
            }
            return lease;
        }
        catch
        {
            // Any failure, including cancellation during a retry, releases the locks already taken
            // before the exception propagates.
            lease.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var stream in held)
            stream.Dispose();
        // Clearing the list makes a second Dispose a no-op.
        held.Clear();
    }
}



/// <summary>Immutable request for one automatic publication generation.</summary>
internal sealed record SatPublicationWork(
    string Rfc,
    string Job,
    string Stamp,
    bool Complete,
    int Pending,
    int Review)
{
    /// <summary>
    /// These init-only flags are read by Merge, where XmlComplete must be true before a batch can
    /// be reported Finished.
    /// </summary>
    internal bool XmlComplete { get; init; }

    internal int PendingMetadataQueries { get; init; }

    internal int ReviewMetadataQueries { get; init; }
}



/// <summary>Result of one publication attempt.</summary>
internal sealed record SatPublicationOutcome(
    SatPublicationWork Work,
    OrganizedOutputResult? Result,
    string? Issue)
{
    /// <summary>
    /// Merge copies the Excel path, XML count, recovery path and stamp into progress only when this
    /// is set and Result is non-null.
    /// </summary>
    internal bool EvidenceVerified { get; init; }
}



internal sealed class SatPublicationQueue : IAsyncDisposable
{
    private readonly object sync = new();
    private readonly CancellationTokenSource cancellation;

    /// <summary>
    /// Keyed by job, so a newer request for a job that is still waiting replaces the older one
    /// instead of queuing behind it.
    /// </summary>
    private readonly Dictionary<string, SatPublicationWork> pending = [];
    /// <summary>
    /// Last stamp handed to publish for each job. A request with the same stamp is rejected, even
    /// if that attempt reported an issue.
    /// </summary>
    private readonly Dictionary<string, string> attempted = [];
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly Func<SatPublicationWork,
        CancellationToken,
        Task<SatPublicationOutcome>> publish;
    private readonly Func<SatPublicationOutcome, Task> completed;
    private readonly Task worker;

    private bool finishing;
    private string? activeStamp;
    private string? activeJob;
    internal SatPublicationQueue(
        Func<SatPublicationWork, CancellationToken, Task<SatPublicationOutcome>> publish,
        Func<SatPublicationOutcome, Task> completed,
        CancellationToken token)
    {
        this.publish = publish;
        this.completed = completed;
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        worker = Task.Run(Run);
    }

    /// <summary>
    /// Type name of the exception that stopped the worker. Once it is set, the worker has exited
    /// and Enqueue still accepts work that will never run.
    /// </summary>
    internal string? Failure { get; private set; }

    private void Signal()
    {
        if (wake.CurrentCount == 0)
        {
            // A one-token semaphore represents one waiting worker, not queued
            // work. Extra releases before it wakes are intentionally absorbed.
            try { wake.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// Returns false when the queue is finishing or cancelled, or when the stamp matches the job's
    /// last attempt, its running request or its waiting request. Only a new job beyond ten distinct
    /// waiting jobs throws; replacing a job that is already waiting does not count toward that
    /// limit.
    /// </summary>
    internal bool Enqueue(SatPublicationWork work)
    {
        lock (sync)
        {
            if (finishing || cancellation.IsCancellationRequested) return false;
            if (attempted.GetValueOrDefault(work.Job) == work.Stamp ||
                (activeJob == work.Job && activeStamp == work.Stamp)) return false;
            if (pending.TryGetValue(work.Job, out var current) &&
                current.Stamp == work.Stamp) return false;
            if (!pending.ContainsKey(work.Job) && pending.Count >= 10)
                throw new InvalidOperationException(
                    "La cola local admite diez RFC.");
            pending[work.Job] = work;
            Signal();
            return true;
        }
    }

    private async Task Run()
    {
        var token = cancellation.Token;
        try
        {
            while (true)
            {
                SatPublicationWork? work;
                lock (sync)
                {
                    // Dictionary enumeration order is not a guaranteed FIFO, so the job taken next
                    // is simply whichever entry comes first.
                    work = pending.Values.FirstOrDefault();
                    if (work is not null)
                    {
                        pending.Remove(work.Job);
                        activeJob = work.Job;
                        activeStamp = work.Stamp;
                    }
                    else if (finishing) return;
                }
                if (work is null)
                {
                    await wake.WaitAsync(token).ConfigureAwait(false);
                    continue;
                }

                token.ThrowIfCancellationRequested();
                var outcome = await publish(work, token).ConfigureAwait(false);
                // The stamp is recorded before the completion callback runs, so a matching Enqueue
                // from inside that callback is already rejected.
                lock (sync) { attempted[work.Job] = work.Stamp; activeJob = null; activeStamp = null; }
                await completed(outcome).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation discards waiting requests without publishing them.
            lock (sync) pending.Clear();
        }
        catch (Exception ex)
        {
            lock (sync)
            {
                Failure = ex.GetType().Name;
                pending.Clear();
            }
        }
    }

    internal async Task FinishAsync(bool cancel = false)
    {
        lock (sync)
        {
            // After this flag is set, Enqueue refuses new work. Signal wakes a worker blocked on
            // the semaphore so it can see the flag and exit.
            finishing = true;
            if (cancel) cancellation.Cancel();
            Signal();
        }
        await worker.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The worker is cancelled and awaited before the semaphore and token source are disposed,
        // because it may still be waiting on both.
        await FinishAsync(cancel: true);
        wake.Dispose();
        cancellation.Dispose();
    }

    internal static string Stamp(
        GeneralSatWorkflowResult result,
        SatExportAvailability availability)
    {
        // Tracking entries and saved packages are sorted ordinally, so the same state always
        // hashes to the same stamp whatever order the collections list it in. Any change in
        // counts, states or saved package IDs gives a new stamp that Enqueue will accept.
        return SatPollingPolicy.Hash(
            $"{result.State}|{result.PendingQueries}|{result.ReviewQueries}|" +
            $"{availability.Queries}|{availability.SavedPackages}|" +
            $"{availability.EmptyQueries}|{availability.KnownCfdi}|" +
            string.Join("|", result.Tracking
                .Select(t => $"{t.CriteriaHash}:{t.State}:{t.Code}:" +
                             $"{t.RequestCode}:{t.RawState}")
                .Order(StringComparer.Ordinal)) +
            "|" + string.Join("|", result.Packages
                .Where(p => p.State == GeneralSatPackageState.Saved)
                .Select(p => p.CriteriaHash + ":" + p.PackageId)
                .Order(StringComparer.Ordinal)));
    }

    internal static GeneralSatBatchProgress Merge(
        GeneralSatBatchProgress progress,
        SatPublicationOutcome? outcome,
        bool queued = false)
    {
        // With no outcome, only the pending flag changes: it becomes true when queued is set and
        // is never cleared here.
        if (outcome is null)
            return progress with { PublicationPending = progress.PublicationPending || queued };
        var result = outcome.Result;
        var evidence = result is not null && outcome.EvidenceVerified;
        var complete = evidence && outcome.Issue is null;
        // Example: verified evidence, no issue, and LocalComplete, both XmlComplete flags and
        // Work.Complete all true with queued false gives Finished. If any of these fails while
        // LocalComplete is true and queued is false, the state becomes NeedsAttention.
        var finalComplete = complete && progress.LocalComplete &&
            progress.XmlComplete && outcome.Work.XmlComplete &&
            outcome.Work.Complete && !queued;
        // When local work is finished but publication did not fully succeed, the batch is reported
        // as NeedsAttention. Otherwise the current state is kept.
        var state = finalComplete
            ? GeneralSatBatchState.Finished
            : progress.LocalComplete && !queued
                ? GeneralSatBatchState.NeedsAttention
                : progress.State;
        var message = finalComplete
            ? GeneralSatBatchOutput.Describe(result!)
            : outcome.Issue is not null
                ? progress.Message + " Publicación local pendiente de revisión: " + outcome.Issue
                : progress.Message +
                  $" Salida parcial disponible; pendientes SAT: {progress.PendingQueries}; " +
                  $"consultas por revisar: {progress.ReviewQueries}.";
        return progress with
        {
            State = state,
            Message = message,
            PublicationPending = queued || !complete,
            ExcelPath = evidence ? result?.Deliveries.FirstOrDefault(
                d => d.ExcelPath is not null)?.ExcelPath : null,
            PublishedXml = evidence ? result!.AvailableXml : 0,
            RecoveryPath = evidence ? result?.RecoveryPath : null,
            PublicationVerified = evidence,
            PublicationStamp = evidence ? outcome.Work.Stamp : null,
            PartialCoverage = !finalComplete
        };
    }
}

/// <summary>Single-batch driver enforcing one XML owner per retained job root.</summary>
internal static class SatSingleBatchDownload
{
    internal static bool IsPrimaryXmlOnly(
        GeneralSatJobStore store,
        string jobId)
    {
        var job = store.OpenPrimary(jobId);
        // A missing job yields false before Queries is read. Jobs of stored version 5 or 6 qualify
        // only if every query asks for CFDI content with no folio.
        return (job?.StoredVersion is 5 or 6) &&
               job.Queries.All(q =>
                   q.Content == SatDownloadContent.Cfdi && q.Folio is null);
    }

    internal static async Task<SatDesktopDownloadResult> RunAsync(
        GeneralSatJobStore store,
        string jobId,
        LocalRsaCredential credential,
        Action<GeneralSatWorkflowResult> progress,
        CancellationToken token,
        SemaphoreSlim? localWorkGate = null,
        SatBatchRuntime? runtime = null)
    {
        if (!IsPrimaryXmlOnly(store, jobId))
            throw new InvalidOperationException(
                "El trabajo anterior conserva su procedimiento original.");
        runtime ??= new SatBatchRuntime();
        // The batch runs for exactly one requester, taken from the job's first query.
        var requester = store.OpenPrimary(jobId)!.Queries[0].RequesterRfc;
        using var session = runtime.BeginSession();
        var batch = new GeneralSatBatch(
            [requester],
            async (_, cycleToken) =>
            {
                using var work = await SatXmlDeliverySession.For(
                        store.Root, jobId)
                    .AcquireWorkAsync(cycleToken).ConfigureAwait(false);
                var result = runtime.ReadLocal(store, jobId);
                // A cycle runs only when a network operation exists and network scope allows it,
                // and then only if the job is not waiting, its next check is due, or the remote
                // pause has ended while unattempted requests or ready packages remain. A null
                // NextCheckUtc makes the lifted comparison false, so its negation counts as due.
                var needsCycle =
                    SatBatchPresentation.HasNetworkOperation(result) &&
                    (!result.NetworkScopeRestricted ||
                     result.AuthorizedNetworkPending) && (
                    result.State != GeneralSatWorkflowState.Waiting ||
                    !(result.NextCheckUtc > runtime.UtcNow) ||
                    (!(runtime.RemotePauseUntil > runtime.UtcNow) &&
                     (result.Requests.Any(q => q.State ==
                          GeneralSatRequestState.NotAttempted) ||
                      result.Packages.Any(p => p.State ==
                          GeneralSatPackageState.Ready))));
                if (needsCycle)
                    result = localWorkGate is null
                        ? await runtime.RunCycleAsync(
                            store, jobId, credential, cycleToken).ConfigureAwait(false)
                        : await SatXmlDeliverySession.GuardCycle(localWorkGate,
                            t => runtime.RunCycleAsync(store, jobId, credential, t),
                            cycleToken).ConfigureAwait(false);
                progress(result);
                var availability = runtime.ReadAvailability(store, jobId);
                return new GeneralSatBatchStep(result, null, null)
                {
                    PartialFilesAvailable = availability.CanExport
                };
            },
            () => runtime.UtcNow,
            runtime.DelayAsync);
        // Single throws unless the batch returns exactly one progress entry, which matches the one
        // requester passed in.
        var progressResult = (await batch.RunAsync(240, null, token)
            .ConfigureAwait(false)).Single();
        if (progressResult.StopReason == SatBatchStopReason.LocalFailure)
        {
            // Preserve one-batch atomicity and the restart-safe trackings.
            throw new InvalidDataException(
                "El ciclo XML requiere revisión local; el trabajo y sus paquetes se conservan.");
        }
        // The job is read again after the batch, so the result reflects the state the last cycle
        // left in the store.
        var read = runtime.ReadLocal(store, jobId);
        // Any stop other than the cycle limit is reported as StateReached.
        var stop = progressResult.State == GeneralSatBatchState.CycleLimit
            ? GeneralSatFollowUpStop.CycleLimit
            : GeneralSatFollowUpStop.StateReached;
        return new SatDesktopDownloadResult(
            new GeneralSatFollowUpResult(read, progressResult.Cycles, stop), null);
    }
}
