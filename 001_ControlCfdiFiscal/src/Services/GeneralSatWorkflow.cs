/*
 * Runs one cycle of a SAT download job in three steps: submit pending requests, check
 * verifications that are due, then download ready packages. Each step uses its own coordinator,
 * and all three share one job store and job id. RunCycleAsync uses an interlocked flag, so a
 * second call made while a cycle runs fails at once. A recorded 305 rejection skips submission and
 * narrows later steps to criteria still awaiting verification. Every return goes through Read,
 * which rebuilds one state and next-check time from the stored progress.
 */
namespace ControlCfdiFiscal.Services;

/// <summary>
/// Runs a user-started SAT cycle through requests, verification and package download.
/// Concurrent cycles for the same job are rejected.
/// </summary>
internal sealed class GeneralSatWorkflow
{
    private readonly GeneralSatSubmissionCoordinator submissions;
    private readonly GeneralSatVerificationCoordinator tracking;
    private readonly GeneralSatPackageCoordinator packages;
    /// <summary>
    /// Optional gate, also handed to the verification coordinator; Read uses its RemoteNotBefore to
    /// push the next check later.
    /// </summary>
    private readonly SatPollingGate? polling;
    /// <summary>
    /// 0 when idle and 1 while a cycle runs; CompareExchange sets it and the finally block clears
    /// it.
    /// </summary>
    private int active;

    internal GeneralSatWorkflow(GeneralSatJobStore store, string jobId,
        SatPollingGate? polling = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        submissions = new(store, jobId); tracking = new(store, jobId, null, polling);
        packages = new(store, jobId, null); this.polling = polling;
    }

    internal async Task<GeneralSatWorkflowResult> RunCycleAsync(
        GeneralSatAuthenticatedTransport transport, bool consentToUnencryptedArchives,
        CancellationToken cancellation = default, Action<GeneralSatOperationPhase>? phase = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        cancellation.ThrowIfCancellationRequested();
        // Consent is checked before the busy flag, so a refusal never leaves the cycle marked as
        // running.
        if (!consentToUnencryptedArchives)
            throw new InvalidOperationException("Autoriza el guardado local de ZIP antes de iniciar el trabajo.");
        // CompareExchange returns the previous value, so a nonzero result means another cycle
        // holds the flag; this throw happens outside the try, so that cycle's flag is left alone.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
            throw new InvalidOperationException("El ciclo de este trabajo ya está en curso.");
        try
        {
            // Once any request has a 305 rejection, no further submissions are sent in later
            // cycles.
            if (!submissions.ReadProgress().Any(r => r.State == GeneralSatRequestState.Rejected305))
            {
                phase?.Invoke(GeneralSatOperationPhase.Requests);
                var requestCycle = await submissions.SubmitPendingAsync(
                    transport, cancellation).ConfigureAwait(false);
                // A failure before sending ends the cycle early; Read turns its reason into a
                // RequiresAccess or Waiting state.
                if (requestCycle.FailureBeforeSend is not null)
                    return Read(requestCycle.FailureBeforeSend);
            }

            // Progress is read again because the submission step may have just recorded a 305.
            var requestProgress = submissions.ReadProgress();
            var rejected305 = requestProgress.Any(r => r.State == GeneralSatRequestState.Rejected305);
            // With a 305, only hashes that are awaiting verification and allowed by both existing
            // scopes stay in play; otherwise the scope is null, and a using block over null does
            // nothing.
            var individualScope = rejected305
                ? new SatIndividualQueryScope(requestProgress
                    .Where(r => r.State == GeneralSatRequestState.AwaitingVerification &&
                                SatIndividualQueryScope.Allows(r.CriteriaHash) &&
                                SatBatchNetworkScope.Allows(r.CriteriaHash))
                    .Select(r => r.CriteriaHash))
                : null;
            // The scope stays open until both the verification and the download steps are done.
            using (individualScope)
            {
                cancellation.ThrowIfCancellationRequested();
                phase?.Invoke(GeneralSatOperationPhase.Verification);
                var trackingCycle = await tracking.CheckDueAsync(transport, cancellation)
                    .ConfigureAwait(false);
                if (trackingCycle.FailureBeforeSend is not null)
                    return Read(trackingCycle.FailureBeforeSend);
                cancellation.ThrowIfCancellationRequested();
                // The Packages phase is only reported when polling is not paused and a package is
                // Ready, but the download call below runs in every case.
                if (!SatPollingContext.Paused &&
                    packages.ReadProgress().Any(p => p.State == GeneralSatPackageState.Ready))
                {
                    phase?.Invoke(GeneralSatOperationPhase.Packages);
                }
                var packageCycle = await packages.DownloadPendingAsync(
                    transport, consentToUnencryptedArchives, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // On success FailureBeforeSend is null, so this returns the plain local summary.
                return Read(packageCycle.FailureBeforeSend);
            }
        }
        finally { Volatile.Write(ref active, 0); }
    }

    internal GeneralSatWorkflowResult ReadLocal() => Read(beforeSend: null);

    private GeneralSatWorkflowResult Read(string? beforeSend)
    {
        var requestProgress = submissions.ReadProgress();
        var trackingProgress = tracking.ReadProgress();
        var packageProgress = packages.ReadProgress();

        // Only the scoped lists feed the flags below; rejected305 and the returned progress use
        // the full lists.
        var requests = requestProgress.Where(r =>
            SatIndividualQueryScope.Allows(r.CriteriaHash)).ToArray();
        var trackingItems = trackingProgress.Where(r =>
            SatIndividualQueryScope.Allows(r.CriteriaHash)).ToArray();
        var packageItems = packageProgress.Where(r =>
            SatIndividualQueryScope.Allows(r.CriteriaHash)).ToArray();
        var rejected305 = requestProgress.Any(r => r.State == GeneralSatRequestState.Rejected305);
        var acceptedFolios = requestProgress.Where(r =>
                r.State == GeneralSatRequestState.AwaitingVerification)
            .Select(r => r.CriteriaHash).ToHashSet(StringComparer.Ordinal);
        // Without a 305 every key counts; with one, only criteria still awaiting verification
        // count.
        bool Counted(string key) => !rejected305 || acceptedFolios.Contains(key);

        var hasBlockedWork = rejected305 ||
            requests.Any(r => r.State is GeneralSatRequestState.ResponseWithoutTracking or
                GeneralSatRequestState.Damaged or GeneralSatRequestState.Unconfirmed) ||
            trackingItems.Any(r => r.State is GeneralSatTrackingState.Rejected or
                GeneralSatTrackingState.Expired or GeneralSatTrackingState.Error or
                GeneralSatTrackingState.Damaged or GeneralSatTrackingState.NeedsReview) ||
            packageItems.Any(r => r.State is GeneralSatPackageState.NeedsReview or
                GeneralSatPackageState.Unconfirmed or GeneralSatPackageState.Damaged);
        // An empty tracking list passes All, but at least one request and one package item must
        // exist; for example, no requests gives false.
        var allScopedReady = !rejected305 && requests.Length != 0 &&
                             requests.All(r => r.State == GeneralSatRequestState.AwaitingVerification) &&
                             trackingItems.All(r => r.State is GeneralSatTrackingState.PackagesAvailable or
                                 GeneralSatTrackingState.Empty) &&
                             packageItems.Length != 0 &&
                             packageItems.All(r => r.State is GeneralSatPackageState.NoPackages or
                                 GeneralSatPackageState.Saved);
        var nextCheck = SatPollingPolicy.Coalesce(trackingItems
            .Where(r => Counted(r.CriteriaHash) &&
                        SatBatchNetworkScope.Allows(r.CriteriaHash) &&
                        r.State is GeneralSatTrackingState.Waiting or
                            GeneralSatTrackingState.Busy)
            .Select(r => r.NextCheckUtc));
        var hasResumableWork = (!rejected305 &&
            requests.Any(r => SatBatchNetworkScope.Allows(r.CriteriaHash) &&
                              r.State == GeneralSatRequestState.NotAttempted)) ||
            trackingItems.Any(r => Counted(r.CriteriaHash) &&
                                   SatBatchNetworkScope.Allows(r.CriteriaHash) &&
                                   r.State == GeneralSatTrackingState.ReadyToCheck) ||
            packageItems.Any(r => Counted(r.CriteriaHash) &&
                                  SatBatchNetworkScope.Allows(r.CriteriaHash) &&
                                  r.State == GeneralSatPackageState.Ready);
        // An active remote cooldown moves the next check later, but never earlier. With a check at
        // 10:05 and a cooldown until 10:10, the result is 10:10. With a check at 10:20, it stays
        // 10:20. With no check but resumable work, it becomes 10:10.
        if (polling?.RemoteNotBefore is { } cooldown && cooldown > DateTimeOffset.UtcNow &&
            (hasResumableWork || nextCheck.HasValue))
            nextCheck = nextCheck is { } requested && requested > cooldown ? requested : cooldown;
        // A remote-wait or HTTP 429/503 failure while the cooldown is still ahead counts as
        // waiting, not as an access problem.
        var methodCooldown = beforeSend is
            { } reason && polling?.RemoteNotBefore is { } remoteUntil &&
            remoteUntil > DateTimeOffset.UtcNow &&
            (reason == "ESPERA_REMOTA" || reason.Contains("HTTP_429", StringComparison.Ordinal) ||
             reason.Contains("HTTP_503", StringComparison.Ordinal));
        // This replaces any computed check time, even a later one.
        if (methodCooldown) nextCheck = polling!.RemoteNotBefore;
        // The first matching condition wins: remote wait, then access failure, then finished,
        // waiting, pending work, review, and in-use.
        var state = methodCooldown ? GeneralSatWorkflowState.Waiting :
            beforeSend is not null ? GeneralSatWorkflowState.RequiresAccess :
            allScopedReady ? GeneralSatWorkflowState.LocallyFinished :
            nextCheck.HasValue ? GeneralSatWorkflowState.Waiting :
            hasResumableWork ? GeneralSatWorkflowState.Pending :
            hasBlockedWork ? GeneralSatWorkflowState.RequiresReview :
            requests.Any(item => item.State == GeneralSatRequestState.InProgress) ||
            trackingItems.Any(item => item.State == GeneralSatTrackingState.Busy) ||
            packageItems.Any(item => item.State == GeneralSatPackageState.Busy)
                ? GeneralSatWorkflowState.InUse
                : GeneralSatWorkflowState.Pending;
        // NextCheck is only exposed in the Waiting state, and the individual scope's criteria take
        // priority over the batch scope's criteria.
        return new GeneralSatWorkflowResult(state, beforeSend,
            state == GeneralSatWorkflowState.Waiting ? nextCheck : null,
            requestProgress, trackingProgress, packageProgress)
        { AuthorizedCriteria = SatIndividualQueryScope.Criteria ?? SatBatchNetworkScope.Criteria };
    }

    /// <summary>
    /// This fixed text keeps job identity and credentials out of logs.
    /// </summary>
    public override string ToString() =>
        "Coordinador del ciclo SAT (identidad y credenciales omitidas)";
}

/// <summary>
/// Overriding ToString stops the record's default output from printing the RFCs and validity dates.
/// </summary>
internal sealed record GeneralSatCertificateSelection(
    string Rfc, DateTimeOffset ValidFromUtc, DateTimeOffset ValidThroughUtc,
    string? RepresentativeRfc = null)
{ public override string ToString() => "Lectura local de certificado; no autoriza conexión SAT"; }
