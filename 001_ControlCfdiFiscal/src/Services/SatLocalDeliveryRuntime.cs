/*
 * Groups the steps of a SAT download-and-delivery workflow: reading and preparing retries, opening
 * credentials, running the network download, reading local state, capturing a consistent XML
 * snapshot, publishing it under a lease and checking the published result against its recovery
 * plan. Most steps build a fresh coordinator, workflow or catalog object per call, so no state
 * passes between calls except the counter's cache. Capture produces the snapshot that
 * PublishSnapshot writes. VerifyResult builds a receipt and hands it to VerifyReceipt. Every
 * member is internal and virtual, so a derived class can replace any single step.
 */
using System.IO;
using System.Security;
using ControlCfdiFiscal.Core;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Services;

internal class SatLocalDeliveryRuntime
{
    /// <summary>
    /// Kept for the life of this runtime, so the counter's per-job cache survives between ReadCount
    /// calls.
    /// </summary>
    private readonly SatLocalXmlCounter counter = new();

    internal virtual IReadOnlyList<UnconfirmedRetryCandidate> UnconfirmedCandidates(
        GeneralSatJobStore store, string job) =>
        new GeneralSatSubmissionCoordinator(store, job).ReadUnconfirmedRetryCandidates();

    internal virtual IReadOnlyList<UnconfirmedRetryDecision> ConfirmUnconfirmedStart(
        System.Windows.Window owner, IReadOnlyList<UnconfirmedRetryCandidate> candidates) =>
        SatUnconfirmedStartDecision.Confirm(owner, candidates);

    /// <summary>
    /// Passes on the candidate and reason chosen in the decision and returns the coordinator's
    /// answer unchanged.
    /// </summary>
    internal virtual bool PrepareUnconfirmedRetry(
        GeneralSatJobStore store, string job, UnconfirmedRetryDecision decision,
        CancellationToken token) =>
        new GeneralSatSubmissionCoordinator(store, job).PrepareUnconfirmedRetry(
            decision.Candidate, decision.Reason, token);

    internal virtual IReadOnlyList<ConfirmedResponseRetryCandidate>
        ConfirmedResponseCandidates(GeneralSatJobStore store, string job) =>
        new GeneralSatSubmissionCoordinator(store, job)
            .ReadConfirmedResponseRetryCandidates();

    internal virtual bool PrepareConfirmedResponseRetry(
        GeneralSatJobStore store, string job, ConfirmedResponseRetryCandidate candidate,
        CancellationToken token) =>
        new GeneralSatSubmissionCoordinator(store, job)
            .PrepareConfirmedResponseRetry(candidate, token);

    /// <summary>
    /// Recomputed on each access, under the user's local application data folder.
    /// </summary>
    internal virtual string DiagnosticFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ImportadorGeneral", "DiagnosticosSAT");

    internal virtual SatIndividualSessionTrace CreateDiagnostics(
        string job, string source) => new(job, source, DiagnosticFolder);

    /// <summary>
    /// Returns null when no saved RFC is given, so a using block over a manually supplied
    /// credential holds nothing. Otherwise it holds a use lease on that saved catalog entry until
    /// disposed.
    /// </summary>
    internal virtual IDisposable? AcquireCredentialUse(string? savedRfc) =>
        savedRfc is null ? null :
            new SavedFielCatalog().AcquireUse([savedRfc]);

    /// <summary>
    /// With no saved RFC the credential comes from the cer and key files and the secret. With a
    /// saved RFC it is loaded from the catalog, and cer, key, rfc and secret are ignored.
    /// </summary>
    internal virtual LocalRsaCredential OpenCredential(
            string? cer, string? key, string rfc, string? savedRfc,
            SecureString? secret, DateTimeOffset now) =>
        savedRfc is null
            ? SatDesktopDownload.OpenCredential(cer, key, rfc, secret, now)
            : new SavedFielCatalog().Open(savedRfc, now);

    /// <summary>
    /// Only checks cancellation before any network work starts; it completes synchronously.
    /// </summary>
    internal virtual Task BeforeNetworkAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    internal virtual Task<SatDesktopDownloadResult> RunNetworkAsync(
        GeneralSatJobStore store, string job, LocalRsaCredential credential,
        GeneralExcelFormat format, Action<GeneralSatWorkflowResult> progress,
        CancellationToken token, Action<string> diagnostics,
        SemaphoreSlim gate, bool completeLegacyMetadata)
    {
        // Primary-XML-only jobs take the single-batch path, which ignores format, diagnostics and
        // completeLegacyMetadata. All other jobs take the desktop download with organized output
        // on and PDF generation off.
        return SatSingleBatchDownload.IsPrimaryXmlOnly(store, job)
            ? SatSingleBatchDownload.RunAsync(
                store, job, credential, progress, token, gate,
                runtime: null)
            : SatDesktopDownload.RunAsync(
                store, job, credential, true,
                excelPath: null, format, progress,
                token, handlerFactory: null,
                organizedOutput: true,
                generatePdf: false,
                diagnostics, DiagnosticFolder, gate,
                completeLegacyMetadata);
    }

    internal virtual GeneralSatWorkflowResult ReadLocal(
        GeneralSatJobStore store, string id) =>
        new GeneralSatWorkflow(store, id).ReadLocal();

    internal virtual SatExportAvailability ReadAvailability(
        GeneralSatJobStore store, string id) =>
        new GeneralSatExcelCoordinator(store, id).ReadAvailability();

    internal virtual SatLocalXmlCount ReadCount(GeneralSatJobStore store, string id,
        GeneralSatWorkflowResult progress, CancellationToken token = default) =>
        counter.Read(store, id, progress, token);

    /// <summary>
    /// Makes up to four attempts to take a stable snapshot. Each attempt stamps the local progress
    /// before and after loading the batch. When an attempt fails it waits 80 ms, so at least 320 ms
    /// pass before the final exception.
    /// </summary>
    internal virtual SatXmlPublicationSnapshot Capture(
        GeneralSatJobStore store, GeneralSatSavedJob job, CancellationToken token)
    {
        for (int attempt = 0; attempt < 4; attempt++)
        {
            token.ThrowIfCancellationRequested();
            string before = SatLocalXmlCounter.Stamp(ReadLocal(store, job.Id));
            var (batch, coverage) = new GeneralSatExcelCoordinator(store, job.Id).LoadBatch(token);
            var local = ReadLocal(store, job.Id);
            string after = SatLocalXmlCounter.Stamp(local);
            // Equal stamps mean no CFDI request, tracking entry or package changed while the batch
            // loaded. An "En uso" coverage row also forces a retry.
            if (before == after && !coverage.Rows.Any(row => row.State == "En uso"))
            {
                var count = new SatLocalXmlCount(
                    batch.Result.UniqueDocuments, batch.Result.RejectedEntries);
                // Zero XML is accepted only when the delivery session confirms the zero. Otherwise
                // it throws rather than publish an empty delivery.
                if (count.Xml == 0 && !SatXmlDeliverySession.ConfirmedZero(local))
                    throw new InvalidDataException(
                        "Aún no hay XML aceptados para una entrega de este alcance.");
                // The scope takes the first query's requester RFC, so job.Queries must not be
                // empty.
                return new(
                    job.Queries[0].RequesterRfc, job.RequestedFrom, job.RequestedThrough,
                    before, local, batch, coverage, count);
            }
            // WaitOne returns true as soon as the token is cancelled, which turns the pause into
            // an immediate OperationCanceledException.
            if (token.WaitHandle.WaitOne(80)) token.ThrowIfCancellationRequested();
        }
        throw new InvalidDataException(
            "El alcance XML está cambiando o en uso; actualiza y vuelve a guardar. " +
            "Los paquetes se conservan.");
    }

    /// <summary>
    /// Opens a per-job lock file in the store root with FileShare.None. A second open while it is
    /// held fails with IOException, and disposing the stream releases it.
    /// </summary>
    internal virtual IDisposable AcquireIntent(GeneralSatJobStore store, string id) =>
        new FileStream(SubmissionStoragePath.Check(Path.Combine(store.Root,
            "Delivery-V80-" + id + ".lock")), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// Returns null when the dialog is closed without confirming, because ShowDialog then gives
    /// false or null.
    /// </summary>
    internal virtual OutputScope? ChooseOutput(
        System.Windows.Window owner, GeneralSatSavedJob job)
    {
        var dialog = new OutputSelectionWindow(
            job.Queries[0].RequesterRfc,
            job.RequestedFrom.ToDateTime(TimeOnly.MinValue),
            job.RequestedThrough.ToDateTime(TimeOnly.MinValue))
        { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Selection : null;
    }

    /// <summary>
    /// The publication lease is held for the whole export and released on return or on an
    /// exception.
    /// </summary>
    internal virtual OrganizedOutputResult Publish(
        GeneralSatJobStore store, string id, OutputScope selection, CancellationToken token)
    {
        using var lease = SatPublicationLease.Acquire(
            store.Root, selection.BaseFolder, token);
        return new GeneralSatExcelCoordinator(store, id).ExportOrganized(
            selection.BaseFolder, token, selection.Pdf);
    }

    internal virtual OrganizedOutputResult PublishSnapshot(
        GeneralSatJobStore store, SatXmlPublicationSnapshot snapshot,
        OutputScope selection, CancellationToken token)
    {
        using var lease = SatPublicationLease.Acquire(
            store.Root, selection.BaseFolder, token);
        // Publishes the batch and coverage captured earlier, not a fresh read, so the output
        // matches what Capture counted. Only the folder and the PDF flag come from the user's
        // selection.
        var current = snapshot.Batch.WithCoverage(snapshot.Coverage);
        var scope = new OutputScope(
            snapshot.Rfc,
            snapshot.From.ToDateTime(TimeOnly.MinValue),
            snapshot.Through.ToDateTime(TimeOnly.MinValue),
            selection.BaseFolder, selection.Pdf);
        return OrganizedOutputService.Publish(current, scope, token);
    }

    /// <summary>
    /// UseShellExecute lets the shell open the folder path instead of trying to run it as a
    /// program.
    /// </summary>
    internal virtual void OpenFolder(string folder) =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(folder)
            { UseShellExecute = true });

    /// <summary>
    /// Fails fast without a recovery path, with no deliveries, or when the delivery count differs
    /// from TotalParts. For example, 3 deliveries for 4 parts returns false before the recovery
    /// plan is read.
    /// </summary>
    internal virtual bool VerifyResult(OrganizedOutputResult result,
        OutputScope selection)
    {
        if (result.RecoveryPath is null ||
            result.Deliveries.Count == 0 ||
            result.Deliveries.Count != result.TotalParts)
            return false;
        return VerifyReceipt(new SatLocalDeliveryReceipt(
            "", result.Root, result.FirstExcel, result.RecoveryPath,
            result.AvailableXml, false, selection.Pdf));
    }

    /// <summary>
    /// The plan must name the same base folder (ignoring case) and the same PDF flag. Its parts'
    /// UUID counts must also add up to the receipt's XML total, e.g. parts of 120 and 80 match Xml
    /// = 200. Then each part index needs a previous record verified for that part's UUID count.
    /// </summary>
    internal virtual bool VerifyReceipt(SatLocalDeliveryReceipt receipt)
    {
        try
        {
            var plan = LocalPublicationRecovery.Read(receipt.RecoveryPath);
            if (!StringComparer.OrdinalIgnoreCase.Equals(
                    plan.Scope.BaseFolder, receipt.Root) ||
                plan.Scope.Pdf != receipt.Pdf ||
                plan.Parts.Sum(p => p.Uuids.Length) != receipt.Xml)
                return false;
            return plan.Parts.Select((part, index) => (part, index)).All(item =>
            {
                var previous = LocalPublicationRecovery.Previous(
                    receipt.RecoveryPath, item.index);
                return previous is not null && LocalPublicationRecovery.Verified(
                    previous, item.part.Uuids.Length, plan.Scope.Pdf);
            });
        }
        catch (Exception e) when (e is IOException or InvalidDataException
            or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    internal virtual Task<GeneralSatPackageCycle> RecoverPackageAsync(
        GeneralSatJobStore store, string job, LocalRsaCredential credential,
        string criteria, string package, CancellationToken token) =>
        SatDesktopDownload.RecoverPackageAsync(
            store, job, credential, criteria, package, token);
}
