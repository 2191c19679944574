/*
 * Restores a saved SAT download batch into the window's rows and republishes its locally stored
 * packages as Excel, XML and optional PDF output, without opening the e.firma or contacting the
 * SAT. Restore rebuilds each row from the job store and overlays a saved publication only when it
 * verifies; PublishLocalAsync and RefreshLocal later rewrite the same row progress. Freshness is
 * decided by comparing a saved stamp with SatPublicationQueue.Stamp computed from the current
 * local state and availability. The prepared batch, the rows and the publicationUnknown flag are
 * shared by every method here, and most of them return early until Restore has set prepared.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

internal sealed partial class SatBatchWindow : Window
{
    /// <summary>
    /// Builds every restored row before touching the window state, so an exception while reading
    /// any entry leaves the previous batch and rows in place.
    /// </summary>
    internal void Restore(GeneralSatBatchSaved batch, string path)
    {
        var store = new GeneralSatJobStore(batch.JobFolder);
        var restored = batch.Entries.Select(entry =>
        {
            // An entry whose certificate and key paths are both empty gets a placeholder
            // credential for its RFC; any other entry keeps its saved paths, with null as the
            // fourth argument.
            SatBatchRow row = new(entry.CertificatePath.Length == 0 && entry.KeyPath.Length == 0
                ? GeneralSatBatchCredential.SavedPlaceholder(entry.Rfc)
                : new GeneralSatBatchCredential(
                    entry.Rfc, entry.CertificatePath, entry.KeyPath, null));
            var local = runtime.ReadLocal(store, entry.JobId);
            row.ObserveLocal(local);
            // SingleOrDefault throws if two saved publications share this RFC; a null Publications
            // list yields no publication.
            var publication = batch.Publications?.SingleOrDefault(p => p.Rfc == entry.Rfc);
            // The saved publication is applied only when it has an Excel path and runtime
            // verification for this RFC succeeds; otherwise the row keeps only the local state
            // read above.
            if (publication?.ExcelPath is not null && runtime.PublicationVerified(publication, entry.Rfc))
            {
                var current = row.Progress!;
                // Fresh means nothing changed since publishing: the stored stamp must equal a
                // stamp recomputed now from the local files and availability.
                bool fresh = publication.Stamp == SatPublicationQueue.Stamp(
                    local, runtime.ReadAvailability(store, entry.JobId));
                // Finished needs all four conditions. For example, a fresh stamp with Complete
                // true, no local review and LocalComplete true gives Finished, while a changed
                // stamp keeps the current state, sets PublicationPending and appends the
                // partial-output notice.
                bool complete = fresh && publication.Complete == true && publication.NeedsLocalReview != true &&
                    current.LocalComplete;
                row.Apply(current with
                {
                    State = complete ? GeneralSatBatchState.Finished : current.State,
                    Message = complete
                        ? "Publicación completa comprobada; originales y folios conservados."
                        : $"{current.Message} Salida parcial comprobada; revisa cobertura y pendientes.",
                    ExcelPath = publication.ExcelPath,
                    PublishedXml = publication.PublishedXml,
                    RecoveryPath = publication.RecoveryPath,
                    PublicationPending = publication.NeedsLocalReview || !fresh,
                    PartialCoverage = !complete,
                    PublicationVerified = true,
                    PublicationStamp = publication.Stamp
                }, false);
            }
            // Progress is read again after the optional overlay, so MergeBatch sees the
            // publication fields; it runs for every row that has progress.
            var restoredProgress = row.Progress;
            if (restoredProgress is not null)
            {
                row.Apply(SatXmlDeliverySession.MergeBatch(restoredProgress), false);
            }
            return row;
        }).ToArray();
        // Disposes the execution memory of the previously prepared batch only when it used a
        // different job folder, so reopening the same folder keeps it.
        if (prepared?.JobFolder != batch.JobFolder && prepared is not null)
            SatExecutionMemory.Find(prepared.JobFolder)?.Dispose();
        recoveryContinuationRoot = null;
        // Old rows are disposed before removal because the restored set replaces them entirely.
        foreach (var row in rows) row.Dispose();
        rows.Clear();
        foreach (var row in restored) rows.Add(row);
        prepared = batch;
        savedPath = path;
        destination.Text = batch.OutputFolder;
        // Known when at least one restored row carries an Excel path.
        publishedResultsKnown = restored.Any(row => row.Progress?.ExcelPath is not null);
        // Evaluated after prepared and rows are replaced, because HasAvailableLocalFiles reads
        // both.
        publicationUnknown = HasAvailableLocalFiles();
        ShowPeriod();
        InvalidateConsent();
        status.Text = "Lote abierto; seguimiento detenido. Revisa Emitidos y Recibidos. " +
            "Solo las operaciones realmente pendientes necesitan acceso. Los rechazos y envíos sin " +
            "acuse conservan su motivo de revisión; consulta sus detalles antes de actuar.";
        if (!Directory.Exists(batch.OutputFolder))
            status.Text += "\n" + SatBatchResults.MissingFolder(batch.OutputFolder);
        Tick();
    }

    /// <summary>
    /// Reads the period from the first entry's primary job, so it needs at least one entry and at
    /// least one query; the cutoff shown is the end of the last query interval.
    /// </summary>
    private void ShowPeriod()
    {
        if (prepared is null) return;
        var saved = new GeneralSatJobStore(prepared.JobFolder).OpenPrimary(prepared.Entries[0].JobId, false);
        periodInfo.Text = "Periodo guardado: " +
            $"{saved.RequestedFrom:dd/MM/yyyy} a {saved.RequestedThrough:dd/MM/yyyy}. " +
            $"Corte: {saved.Queries[^1].Interval.End:dd/MM/yyyy HH:mm:ss}. Para cambiarlo, usa Nuevo lote.";
    }

    /// <summary>
    /// Indexes 0 to 2 are preset periods computed in the local time zone; any other index is a
    /// custom range that throws ArgumentException with a user message when either date is unset.
    /// </summary>
    private SatDownloadPeriod ResolvePeriod(DateTimeOffset now)
    {
        return period.SelectedIndex switch
        {
            0 => SatPeriodResolver.PreviousMonth(now, TimeZoneInfo.Local),
            1 => SatPeriodResolver.CurrentMonth(now, TimeZoneInfo.Local),
            2 => SatPeriodResolver.CurrentYear(now, TimeZoneInfo.Local),
            _ => SatPeriodResolver.Range(
                DateOnly.FromDateTime(from.SelectedDate ?? throw new ArgumentException("Elige la fecha inicial.")),
                DateOnly.FromDateTime(through.SelectedDate ?? throw new ArgumentException("Elige la fecha final.")),
                now,
                TimeZoneInfo.Local)
        };
    }

    internal Func<bool>? Recovery305Confirmation { get; set; }

    /// <summary>
    /// With automatic set, an RFC is included only when its row is pending publication and not
    /// locally complete. Otherwise it is included when it is pending, or when the publication state
    /// is unknown and the row is unfinished or its saved publication fails verification.
    /// </summary>
    private async Task PublishLocalAsync(bool automatic = false)
    {
        if (!publishLocal.IsEnabled || prepared is null) return;
        var snapshot = prepared;
        bool pdf = generatePdf.IsChecked == true;
        var wanted = snapshot.Entries.Where(entry => automatic
            ? rows.Single(r => r.Rfc == entry.Rfc) is { PublicationPending: true, LocalComplete: false }
            : rows.Single(r => r.Rfc == entry.Rfc).PublicationPending ||
                publicationUnknown && (!rows.Single(r => r.Rfc == entry.Rfc).Finished ||
                    !PublicationVerified(entry.Rfc))
        ).Select(e => e.Rfc).ToArray();
        // Licensing runs only when some RFC is selected, and the PDF check only when PDF output is
        // requested; a refusal returns before busy is set, so nothing needs undoing.
        if (wanted.Length > 0 && (!LicensingAccess.EnsureBatch(this, wanted) ||
            (pdf && !LicensingAccess.EnsurePdfOrPrint(this))))
            return;
        // Marks the run as local-only and creates the token source that the finally block disposes
        // and clears.
        busy = true; networkSession = false;
        cancellation = new CancellationTokenSource();
        Update();
        status.Text = "Comprobando y publicando únicamente paquetes locales; no se abrirá e.firma ni se consultará al SAT…";
        int availableXml = 0, skipped = 0;
        try
        {
            // Waits for any pending local proof task before selecting entries; the filter below
            // repeats the one used for wanted, but it is evaluated after that wait.
            await (localProofTask ?? Task.CompletedTask);
            cancellation.Token.ThrowIfCancellationRequested();
            var store = new GeneralSatJobStore(snapshot.JobFolder);
            var localEntries = snapshot.Entries.Where(entry => automatic
                ? rows.Single(r => r.Rfc == entry.Rfc) is { PublicationPending: true, LocalComplete: false }
                : rows.Single(r => r.Rfc == entry.Rfc).PublicationPending ||
                    publicationUnknown && (!rows.Single(r => r.Rfc == entry.Rfc).Finished ||
                        !PublicationVerified(entry.Rfc)))
                .ToArray();
            foreach (var entry in localEntries)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // The per-job delivery lock is held through the read, publish and row update of
                // this entry, and the using declaration releases it at the end of each iteration.
                using var deliveryLock = await SatXmlDeliverySession.For(store.Root, entry.JobId)
                    .AcquireWorkAsync(cancellation.Token);
                var availability = await Task.Run(
                    () => runtime.ReadAvailability(store, entry.JobId),
                    cancellation.Token);
                // A job that cannot export counts as skipped; its row gets the availability
                // summary and next action, and PublicationPending is cleared.
                if (!availability.CanExport)
                {
                    skipped++;
                    var row = rows.Single(r => r.Rfc == entry.Rfc);
                    row.ObserveLocal(runtime.ReadLocal(store, entry.JobId));
                    row.Apply(row.Progress! with
                    {
                        Message = row.State + " " + availability.Summary + " " + availability.NextAction,
                        PublicationPending = false
                    }, false);
                    continue;
                }
                try
                {
                    var source = runtime.ReadLocal(store, entry.JobId);
                    // The stamp is taken before publishing and compared with one taken afterwards,
                    // so changes made while publishing are detected; this earlier stamp is the one
                    // stored on the row.
                    string publicationStamp = SatPublicationQueue.Stamp(source, availability);
                    var output = await Task.Run(() => runtime.Publish(
                        store, entry.JobId, snapshot.OutputFolder, cancellation.Token, pdf), cancellation.Token);
                    PreloadOutputs.Add(output);
                    availableXml += output.AvailableXml;
                    var result = runtime.ReadLocal(store, entry.JobId);
                    bool changed = publicationStamp != SatPublicationQueue.Stamp(
                        result, runtime.ReadAvailability(store, entry.JobId));
                    // Still partial when the XML is not locally finished or the stamp moved during
                    // publishing; either case keeps the row in NeedsAttention.
                    bool stillPartial = !result.XmlLocallyFinished || changed;
                    // A review flagged by the output is ignored when it is a confirmed zero
                    // report. The issue text is chosen here, so when review becomes true later
                    // only because verification fails, the message uses the fallback wording about
                    // saved files that could not be checked.
                    bool review = output.NeedsReview && !GeneralSatBatchOutput.ConfirmedZeroReport(
                        availability, output);
                    string issue = review
                        ? GeneralSatBatchOutput.Issue(output)
                        : "no se pudo comprobar el Excel, los XML o los PDF guardados.";
                    // Published requires a recovery path, at least one delivery, an Excel path on
                    // every delivery and a passing verification. For example, two deliveries with
                    // one missing its Excel path leave published false, force review and add one
                    // to skipped.
                    bool published = output.RecoveryPath is not null &&
                        output.Deliveries.Count > 0 &&
                        output.Deliveries.All(d => d.ExcelPath is not null) &&
                        runtime.PublicationVerified(new GeneralSatBatchPublication(
                            entry.Rfc, output.RecoveryPath), entry.Rfc);
                    review |= !published;
                    if (review) skipped++;
                    var row = rows.Single(r => r.Rfc == entry.Rfc);
                    var current = row.Progress ?? new GeneralSatBatchProgress(
                        entry.Rfc, GeneralSatBatchState.NeedsAttention, 0, null, "");
                    // ExcelPath takes the first delivery that has one; PublicationPending stays
                    // true after a review or a stamp change, so a later manual run selects this
                    // RFC again.
                    row.Apply(SatBatchPresentation.Observe(current, result) with
                    {
                        State = stillPartial || review
                            ? GeneralSatBatchState.NeedsAttention
                            : GeneralSatBatchState.Finished,
                        Message = review
                            ? "Archivos locales incompletos: " + issue
                            : availability.Summary + " " +
                                GeneralSatBatchOutput.Describe(output),
                        ExcelPath = output.Deliveries.FirstOrDefault(p => p.ExcelPath is not null)?.ExcelPath,
                        LocalComplete = result.XmlLocallyFinished,
                        PublicationPending = review || changed,
                        PublishedXml = output.AvailableXml,
                        RecoveryPath = output.RecoveryPath,
                        PublicationStamp = publicationStamp,
                        PartialCoverage = stillPartial || review,
                        PendingQueries = result.PendingQueries,
                        ReviewQueries = result.ReviewQueries,
                        PublicationVerified = published
                    }, false);
                    row.Apply(SatXmlDeliverySession.MergeBatch(row.Progress!), false);
                }
                catch (Exception exception) when (exception is InvalidDataException or
                    IOException or UnauthorizedAccessException or InvalidOperationException or
                    ArgumentException or CryptographicException or System.Security.SecurityException)
                {
                    skipped++;
                    var row = rows.Single(r => r.Rfc == entry.Rfc);
                    var current = row.Progress ?? new GeneralSatBatchProgress(
                        entry.Rfc, GeneralSatBatchState.NeedsAttention, 0, null, "");
                    row.Apply(current with
                    {
                        State = GeneralSatBatchState.NeedsAttention,
                        PublicationPending = true,
                        Message = availability.Summary + " Archivos locales incompletos (" +
                            exception.GetType().Name + "): " +
                            ImporterFailure.Describe(exception) +
                            " Los originales se conservan."
                    }, false);
                }
            }
            // Publication state is saved once after all entries with the same token, so a cancel
            // during the save also reaches the cancellation handler.
            await SavePublicationStateAsync(cancellation.Token);
            publicationUnknown = HasAvailableLocalFiles();
            // The aggregate completion summary is shown only when no entry was skipped; otherwise
            // each row carries its own cause.
            status.Text = skipped == 0
                ? SatBatchCompletion.Describe(rows.Select(r => r.Progress)
                    .Where(p => p is not null).Cast<GeneralSatBatchProgress>().ToArray(),
                    rows.Count)
                : "Proceso finalizado\n" +
                    "Detalles por RFC\n" +
                    "Hay archivos que no se pudieron guardar o comprobar. La causa aparece en cada fila.";
        }
        catch (OperationCanceledException)
        {
            // After a cancel or failure the published state is unknown, so a later manual run
            // selects unfinished or unverified rows again.
            publicationUnknown = true;
            status.Text = SatBatchCompletion.Stopped(requestedStopReason);
        }
        catch (Exception exception)
        {
            publicationUnknown = true;
            status.Text = "Proceso finalizado\n" +
                "Detalles por RFC\n" +
                "No se pudieron guardar los archivos: " +
                ImporterFailure.Describe(exception) +
                " Los originales se conservan.";
        }
        finally
        {
            // Cancellation is read before the source is disposed. Credentials are cleared after a
            // cancel, a lock or a close; otherwise only consent is invalidated, and a close
            // requested during the run completes after the view updates.
            bool canceled = cancellation.IsCancellationRequested;
            cancellation.Dispose();
            cancellation = null;
            busy = false;
            if (canceled || locked || closing) ClearSessionCredentials();
            else InvalidateConsent();
            Update(); Tick();
            if (closing) Close();
        }
    }

    /// <summary>
    /// Rereads one row's local state and reapplies the saved publication only if it still verifies;
    /// otherwise it clears the publication fields and marks the row pending when its local packages
    /// can export.
    /// </summary>
    private void RefreshLocal(SatBatchRow row)
    {
        if (prepared is null) return;
        var previous = row.Progress;
        try
        {
            var entry = prepared.Entries.Single(e => e.Rfc == row.Rfc);
            row.ObserveLocal(runtime.ReadLocal(new GeneralSatJobStore(prepared.JobFolder), entry.JobId));
            var publication = prepared.Publications?.SingleOrDefault(p => p.Rfc == row.Rfc);
            // Unlike Restore, this path requires no Excel path; a verified publication alone is
            // enough for the overlay.
            if (publication is not null && runtime.PublicationVerified(publication, row.Rfc))
            {
                var current = row.Progress!;
                var availability = runtime.ReadAvailability(new GeneralSatJobStore(prepared.JobFolder), entry.JobId);
                bool fresh = publication.Stamp == SatPublicationQueue.Stamp(
                    runtime.ReadLocal(new GeneralSatJobStore(prepared.JobFolder), entry.JobId), availability);
                bool complete = fresh && current.LocalComplete &&
                    publication.Complete == true && publication.NeedsLocalReview != true;
                row.Apply(current with
                {
                    State = complete ? GeneralSatBatchState.Finished : current.State,
                    ExcelPath = publication.ExcelPath,
                    PublishedXml = publication.PublishedXml,
                    RecoveryPath = publication.RecoveryPath,
                    PublicationVerified = true,
                    PublicationPending = publication.NeedsLocalReview || !fresh,
                    PartialCoverage = !complete,
                    PublicationStamp = publication.Stamp
                }, false);
            }
            else
            {
                var current = row.Progress!;
                // previous, captured before ObserveLocal, is passed to KeepIssue together with the
                // cleared progress.
                row.Apply(SatBatchPresentation.KeepIssue(current with { PublicationVerified = false,
                    ExcelPath = null, PublishedXml = 0, RecoveryPath = null,
                    PublicationPending = runtime.ReadAvailability(new GeneralSatJobStore(
                        prepared.JobFolder), entry.JobId).CanExport }, previous), false);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            InvalidOperationException or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            // Falls back from the current progress to the progress before the refresh, then to a
            // blank NeedsAttention entry, so a row with no progress can still show the failure.
            var current = row.Progress ?? previous ?? new GeneralSatBatchProgress(
                row.Rfc, GeneralSatBatchState.NeedsAttention, 0, null, "");
            // Resets every retry, network and publication flag and forces at least one review
            // query, so the row reads as a local failure that needs review.
            row.Apply(current with
            {
                State = GeneralSatBatchState.NeedsAttention,
                LocalComplete = false, NetworkEligible = false, PublicationVerified = false,
                ExcelPath = null, PublishedXml = 0, RecoveryPath = null, PublicationStamp = null,
                PublicationPending = true, CredentialFailure = false, Rejected305Count = 0,
                ManualRetryPossible = false, ConfirmedResponseRetryPossible = false, HasRemainingWork = false,
                NextCheckUtc = null, ReviewQueries = Math.Max(1, current.ReviewQueries),
                StopReason = SatBatchStopReason.LocalFailure,
                Message = "No se pudieron comprobar los archivos guardados. " + ImporterFailure.Describe(exception),
                ReviewReason = "No se pudieron comprobar los archivos guardados. " + ImporterFailure.Describe(exception),
                TechnicalDetails = exception.GetType().Name
            }, false);
        }
    }

    /// <summary>
    /// True when any entry can export and its row is pending or its saved publication fails
    /// verification; a read error also answers true, treating the state as unknown rather than
    /// settled.
    /// </summary>
    private bool HasAvailableLocalFiles()
    {
        if (prepared is null) return false;
        try
        {
            var store = new GeneralSatJobStore(prepared.JobFolder);
            return prepared.Entries.Any(entry =>
                runtime.ReadAvailability(store, entry.JobId).CanExport &&
                (rows.Single(r => r.Rfc == entry.Rfc) is { PublicationPending: true } ||
                    !PublicationVerified(entry.Rfc)));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// False when there is no prepared batch, no publication list or no publication for the RFC;
    /// otherwise defers to runtime verification.
    /// </summary>
    private bool PublicationVerified(string rfc)
    {
        var publication = prepared?.Publications?.SingleOrDefault(p => p.Rfc == rfc);
        if (publication is null) return false;
        return runtime.PublicationVerified(publication, rfc);
    }
}
