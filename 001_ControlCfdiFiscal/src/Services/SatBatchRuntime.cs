using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Local seams of the batch window, the single-batch driver and scheduled runs: folders, clock,
/// credentials, one SAT cycle and the organized publication. It adds only the batch members to the
/// delivery runtime; tests override the virtual ones.
/// </summary>
internal class SatBatchRuntime : SatLocalDeliveryRuntime
{
    private SatPollingGate? polling;

    internal virtual string BatchFolder => GeneralSatBatchStore.DefaultFolder;
    internal virtual string JobFolder => GeneralSatWorkspace.DefaultFolder;
    internal virtual string MetricsFolder => DiagnosticFolder;
    internal SatBatchMetrics Metrics { get; } = new();
    internal virtual DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>
    /// The shared query budget under the job folder; it holds the SAT's own wait hints across
    /// windows and runs.
    /// </summary>
    private SatPollingGate Polling => polling ??= new(JobFolder);

    /// <summary>A hold the SAT asked for; null until a cycle of this runtime has read the budget.</summary>
    internal DateTimeOffset? RemotePauseUntil => polling?.RemoteNotBefore;

    /// <summary>
    /// Puts the shared budget in the current flow for the whole run, so every cycle sees the same
    /// remote hold; disposing restores the previous flow.
    /// </summary>
    internal virtual IDisposable BeginSession()
    {
        Polling.Refresh();
        return SatPollingContext.Enter(Polling);
    }

    internal virtual Task BeforePrepareAsync(CancellationToken token) => BeforeNetworkAsync(token);

    internal virtual Task DelayAsync(TimeSpan duration, CancellationToken token) => Task.Delay(duration, token);

    internal virtual LocalRsaCredential OpenCredential(GeneralSatBatchCredential credential) => credential.Open(UtcNow);

    /// <summary>
    /// Reads the protected copies one by one off the UI thread; when one fails or the run is
    /// stopped, the copies already read are disposed and none is returned.
    /// </summary>
    internal virtual Task<GeneralSatBatchCredential[]> ResolveSavedAsync(SavedFielCatalog catalog, string[] rfcs, CancellationToken token) =>
        Task.Run(() =>
        {
            var resolved = new List<GeneralSatBatchCredential>();
            try
            {
                foreach (var rfc in rfcs)
                {
                    token.ThrowIfCancellationRequested();
                    resolved.Add(GeneralSatBatchCredential.FromSaved(rfc, catalog));
                }
                return resolved.ToArray();
            }
            catch
            {
                foreach (var credential in resolved) credential.Dispose();
                throw;
            }
        }, token);

    /// <summary>
    /// One XML-only job per RFC, both directions, in a new in-memory execution under JobFolder;
    /// the batch keeps only paths and job ids, never passwords. The PDF choice is read again when
    /// each RFC is published.
    /// </summary>
    internal virtual GeneralSatBatchSaved PrepareBatch(SatDownloadPeriod? period, string outputFolder, bool generatePdf,
        GeneralSatBatchCredential[] credentials)
    {
        ArgumentNullException.ThrowIfNull(period);
        var store = GeneralSatJobStore.BeginExecution(JobFolder);
        try
        {
            var entries = credentials.Select(credential => new GeneralSatBatchEntry(credential.Rfc,
                store.SaveOrOpen(new SatGeneralDownloadPlan(credential.Rfc, period, true, true, false, true)).Id,
                credential.CertificatePath, credential.KeyPath)).ToArray();
            return new GeneralSatBatchSaved(1, store.Root, outputFolder, entries);
        }
        catch
        {
            store.Active?.Dispose();
            throw;
        }
    }

    internal virtual string SaveBatch(GeneralSatBatchSaved batch) => GeneralSatBatchStore.SaveNew(batch, BatchFolder);

    internal virtual Task<GeneralSatWorkflowResult> RunCycleAsync(GeneralSatJobStore store, string jobId,
        LocalRsaCredential credential, CancellationToken token) =>
        SatDesktopDownload.RunCycleAsync(store, jobId, credential, true, token,
            diagnosticFolder: DiagnosticFolder, polling: Polling);

    /// <summary>
    /// A review result is returned rather than thrown, so the caller can tell a confirmed zero
    /// report from missing files; the lease covers the store and the output for the whole export.
    /// </summary>
    internal virtual OrganizedOutputResult Publish(GeneralSatJobStore store, string jobId, string outputFolder,
        CancellationToken token, bool generatePdf)
    {
        using var lease = SatPublicationLease.Acquire(store.Root, outputFolder, token);
        return GeneralSatBatchOutput.Publish(store, jobId, outputFolder, token, generatePdf, allowPartial: true);
    }

    internal virtual bool PublicationVerified(GeneralSatBatchPublication publication, string rfc) =>
        LocalPublicationRecovery.PublicationVerified(publication.RecoveryPath, rfc);
}
