/*
 * Keeps a WPF batch window's per-RFC rows in step with what is saved locally, and handles the
 * local-only steps that never contact SAT. Tick runs on a timer; when the window is idle it starts
 * RefreshLocalProofAsync at most every five seconds, which reads each row's job store through
 * ReadLocalProof on a worker thread. The results are applied only if nothing changed in the
 * meantime. Recover305Async and SavePublicationStateAsync write a new batch file and only then
 * replace the shared prepared and savedPath fields. Session lock or logoff, scope changes and
 * completed preparations all withdraw consent, so the user must authorize again.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal;

internal sealed partial class SatBatchWindow : Window
{
    /// <summary>
    /// Merges the publication data of verified rows into the snapshot's publication list, keyed by
    /// RFC. Rows that are not verified keep their earlier saved entry, or stay absent if they had
    /// none.
    /// </summary>
    private async Task SavePublicationStateAsync(CancellationToken token)
    {
        if (prepared is null) return;
        // A null list counts as empty. ToDictionary throws ArgumentException if two saved
        // publications share an RFC.
        var byRfc = (prepared.Publications ?? []).ToDictionary(p => p.Rfc, p => p);
        // A row is written only when its progress has both a recovery path and an Excel path and
        // PublicationVerified is true. Complete is true only for the Finished state.
        foreach (var row in rows)
            if (row.Progress is { RecoveryPath: { } recovery, ExcelPath: { } excel, PublicationVerified: true } progress)
                byRfc[row.Rfc] = new GeneralSatBatchPublication(row.Rfc, recovery) { Complete = progress.State == GeneralSatBatchState.Finished, PendingQueries = progress.PendingQueries, ReviewQueries = progress.ReviewQueries, PublishedXml = progress.PublishedXml, ExcelPath = excel, NeedsLocalReview = progress.PublicationPending, Stamp = progress.PublicationStamp };
        // Ordinal sorting makes the saved order independent of row order; for example, RFCs "B…"
        // and "A…" are always written as "A…", then "B…".
        var updated = prepared with { Publications = [.. byRfc.Values.OrderBy(p => p.Rfc, StringComparer.Ordinal)] };
        string path = await Task.Run(() => GeneralSatBatchStore.SaveNew(updated, runtime.BatchFolder), token);
        // These fields are assigned only after SaveNew returns, so a failed or cancelled save
        // leaves the in-memory batch as it was.
        prepared = updated; savedPath = path;
    }
    private async Task Recover305Async()
    {
        if (!recover305.IsEnabled || prepared is null || table.SelectedItem is not SatBatchRow row) return;
        // Rows that are not waiting on 305 recovery, or that still have unconfirmed queries or a
        // retryable confirmed response, take the terminal recovery path instead.
        if (!row.RecoveryRequired || row.Progress?.UnconfirmedQueries > 0 || row.Progress?.ConfirmedResponseRetryPossible == true)
        {
            await RecoverTerminalAsync(row);
            return;
        }
        // When the Recovery305Confirmation hook is set, its answer replaces the message box;
        // otherwise the user must press Yes.
        bool approved = Recovery305Confirmation?.Invoke()
            ?? MessageBox.Show(this,
                "Preparar un nuevo intento únicamente para los rechazos SAT 305 de " + row.Rfc + ".\n" +
                "Confirma que revisaste/cambiaste su e.firma. Los intentos anteriores se conservarán. " +
                "Los folios aceptados y envíos inciertos no se reinician.\n" +
                "Esta preparación es local; después tendrás que autorizar e iniciar la conexión.",
                "Recuperación explícita de SAT 305", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!approved) return;
        // The snapshot is fixed here, so the saved update is built from the batch as it was when
        // recovery began.
        var snapshot = prepared!;
        // Single requires exactly one batch entry with this row's RFC.
        var entry = snapshot.Entries.Single(e => e.Rfc == row.Rfc);
        bool completed = false;
        // busy with networkSession false makes Tick show the local-operation text. The new token
        // source is the one a stop request cancels.
        busy = true; networkSession = false; cancellation = new CancellationTokenSource(); Update();
        status.Text = "Comprobando e.firma y preparando recuperación local; sin conexión SAT.";
        try
        {
            // With no execution memory for the job folder, the exception is caught below and
            // reported as an incomplete preparation.
            if (SatExecutionMemory.Find(snapshot.JobFolder) is null)
                throw new InvalidOperationException();
            var token = cancellation.Token;
            var directions = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                // The credential is opened and disposed on the worker thread; only the certificate
                // hash leaves it.
                using var credential = runtime.OpenCredential(row.Credential);
                byte[] certificate = credential.CopyPublicCertificate();
                string expectedId;
                // The expected id is the uppercase hex SHA-256 of the public certificate, 64
                // characters for the 32-byte hash. The copied bytes are zeroed even if hashing
                // throws.
                try { expectedId = Convert.ToHexString(SHA256.HashData(certificate)); }
                finally { CryptographicOperations.ZeroMemory(certificate); }
                var coordinator = new GeneralSatSubmissionCoordinator(new GeneralSatJobStore(snapshot.JobFolder), entry.JobId);
                // The job's coordinator prepares the retry against that id; the directions it
                // returns are listed in the status text.
                return coordinator.PrepareRejected305(true, expectedId, token);
            }, token);
            token.ThrowIfCancellationRequested();
            // Only this RFC's entry changes, taking the row's current certificate and key paths;
            // every other entry is reused as is.
            var updated = snapshot with
            {
                Entries = snapshot.Entries.Select(e => e.Rfc != row.Rfc ? e : e with
                {
                    CertificatePath = row.Credential.CertificatePath,
                    KeyPath = row.Credential.KeyPath
                }).ToArray()
            };
            string path = await Task.Run(() => GeneralSatBatchStore.SaveNew(updated, runtime.BatchFolder), token);
            prepared = updated; savedPath = path;
            // Records which job folder the next Continuar should resume from.
            recoveryContinuationRoot = updated.JobFolder;
            RefreshLocal(row);
            // Set only after the save and refresh succeed; EndPreparation uses it to decide
            // between clearing credentials and only withdrawing consent.
            completed = true;
            status.Text = "Preparación local terminada para " + string.Join(", ", directions) +
                ". Historia conservada; todavía no se envió al SAT. Revisa la lista, autoriza y pulsa Continuar.\nLote actualizado: " + savedPath;
        }
        catch (OperationCanceledException)
        {
            status.Text = "Preparación detenida. Conserva el lote y revisa el estado de la fila antes de continuar.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or CryptographicException or ArgumentException)
        {
            status.Text = "No se completó la preparación. Solo admite 305 confirmado sin seguimiento ni paquetes. " +
                          "Revisa la e.firma local y conserva el historial.";
        }
        finally { EndPreparation(row, completed); }
    }
    /// <summary>Closes a local retry preparation (305 or terminal) of one row.</summary>
    private void EndPreparation(SatBatchRow row, bool completed)
    {
        // Assumes the caller created cancellation before starting. It is disposed and cleared
        // first, so Tick no longer sees a stop in progress.
        cancellation!.Dispose(); cancellation = null; busy = false; RefreshLocal(row);
        // After a failure, a session lock or a pending close, the credentials are dropped. After
        // success they stay, but consent must be given again before any connection.
        if (!completed || locked || closing) ClearSessionCredentials();
        else InvalidateConsent();
        Tick();
        // A close requested during the preparation is carried out only now.
        if (closing) Close();
    }
    /// <summary>
    /// Cancels only a background refresh that is running; a preparation uses the separate
    /// cancellation source.
    /// </summary>
    private void CancelLocalProof() => localProofCancellation?.Cancel();
    /// <summary>
    /// Runs on a worker thread and builds a row's view from its job store and its saved publication
    /// record. The listed exceptions become a NeedsAttention result instead of being thrown;
    /// cancellation still propagates to the caller.
    /// </summary>
    private LocalProofResult ReadLocalProof(GeneralSatBatchSaved snapshot, string rfc,
        GeneralSatBatchProgress? prior, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            var entry = snapshot.Entries.Single(e => e.Rfc == rfc);
            var store = new GeneralSatJobStore(snapshot.JobFolder);
            var progress = runtime.ReadLocal(store, entry.JobId);
            token.ThrowIfCancellationRequested();
            bool localComplete = progress.XmlLocallyFinished;
            // A Waiting workflow is treated as follow-up paused for this batch; the row stays
            // NeedsAttention but still counts as having remaining work.
            bool blockedByPausedNext = progress.State == GeneralSatWorkflowState.Waiting;
            string text = localComplete ? "Descarga local terminada; puedes publicar XML/Excel sin volver a consultar."
                : blockedByPausedNext ? "Folios conservados. Seguimiento detenido; habilita e.firma y continúa este lote."
                : SatConnectedWindow.Describe(progress);
            // The state is Publishing only when XML is finished locally; both other branches give
            // NeedsAttention. Checks is the highest tracking count, or 0 when there is no
            // tracking, because of DefaultIfEmpty.
            var batch = SatBatchPresentation.Observe(new GeneralSatBatchProgress(rfc,
                localComplete ? GeneralSatBatchState.Publishing
                : blockedByPausedNext ? GeneralSatBatchState.NeedsAttention
                : GeneralSatBatchState.NeedsAttention,
                progress.Tracking.Select(t => t.Checks).DefaultIfEmpty().Max(), progress.NextCheckUtc, text, null)
            {
                Rejected305Count = progress.Requests.Count(r => r.State == GeneralSatRequestState.Rejected305),
                LocalComplete = localComplete, PublicationPending = localComplete,
                HasRemainingWork = blockedByPausedNext || progress.CanContinueSafely,
                PendingQueries = progress.PendingQueries, ReviewQueries = progress.ReviewQueries,
                XmlComplete = progress.XmlLocallyFinished,
                PendingMetadataQueries = progress.PendingMetadataQueries, ReviewMetadataQueries = progress.ReviewMetadataQueries,
                LastCheckUtc = progress.Tracking.Select(t => t.LastCheckUtc)
                    .Concat(progress.Requests.Select(r => r.LastResponseUtc)).Max()
            }, progress);
            var availability = runtime.ReadAvailability(store, entry.JobId);
            token.ThrowIfCancellationRequested();
            var publication = snapshot.Publications?.SingleOrDefault(p => p.Rfc == rfc);
            // A saved publication counts only if the runtime verifies it for this RFC; otherwise
            // the branch below clears every publication field.
            if (publication is not null && runtime.PublicationVerified(publication, rfc))
            {
                token.ThrowIfCancellationRequested();
                // The stamp is recomputed from the current progress and availability, so files
                // published from an older state are marked pending rather than accepted.
                bool current = publication.Stamp == SatPublicationQueue.Stamp(progress, availability);
                // For example, a current stamp, local completion, Complete true and no local
                // review give Finished. If any one of these fails, the row keeps its observed
                // state and is marked as partial coverage.
                bool complete = current && batch.LocalComplete && publication.Complete == true
                    && !publication.NeedsLocalReview;
                return new LocalProofResult(batch with
                {
                    State = complete ? GeneralSatBatchState.Finished : batch.State,
                    ExcelPath = publication.ExcelPath, PublishedXml = publication.PublishedXml,
                    RecoveryPath = publication.RecoveryPath, PublicationVerified = true,
                    PublicationPending = publication.NeedsLocalReview || !current,
                    PartialCoverage = !complete, PublicationStamp = publication.Stamp
                }, availability.CanExport);
            }
            // Without a verified publication the row shows no published files, and it is pending
            // only if availability allows an export.
            return new LocalProofResult(batch with
            {
                PublicationVerified = false,
                ExcelPath = null, PublishedXml = 0, RecoveryPath = null,
                PublicationPending = availability.CanExport
            }, availability.CanExport);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or CryptographicException or ArgumentException)
        {
            // Starts from the row's previous progress when there is one, so counters survive a
            // failed read.
            var safe = prior ?? new GeneralSatBatchProgress(rfc, GeneralSatBatchState.NeedsAttention, 0, null, "", null);
            // Forces a reviewable state: ReviewQueries becomes at least 1 (0 becomes 1, 3 stays
            // 3), and Available is true, so publicationUnknown is raised.
            return new LocalProofResult(safe with
            {
                State = GeneralSatBatchState.NeedsAttention,
                LocalComplete = false, NetworkEligible = false, PublicationVerified = false,
                ExcelPath = null, PublishedXml = 0, RecoveryPath = null, PublicationStamp = null,
                PublicationPending = true,
                CredentialFailure = false, Rejected305Count = 0, ManualRetryPossible = false,
                HasRemainingWork = false, NextCheckUtc = null,
                ReviewQueries = Math.Max(1, safe.ReviewQueries), StopReason = SatBatchStopReason.LocalFailure,
                Message = "No se pudieron comprobar los archivos guardados. " + ImporterFailure.Describe(ex),
                ReviewReason = "No se pudieron comprobar los archivos guardados. " + ImporterFailure.Describe(ex),
                TechnicalDetails = ex.GetType().Name
            }, true);
        }
    }

    /// <summary>
    /// Skips the refresh while a batch operation, a lock or a close is active, and allows only one
    /// refresh at a time through localProofCancellation.
    /// </summary>
    private async Task RefreshLocalProofAsync()
    {
        if (prepared is null || busy || locked || closing || localProofClosed
            || localProofCancellation is not null) return;
        var snapshot = prepared;
        long revision = scopeRevision;
        // Each row is captured together with its current progress object, so changes made while
        // the worker runs can be detected.
        var captured = rows.Select(row => (
            Row: row, Rfc: row.Rfc, Progress: row.Progress)).ToArray();
        using var cancellation = new CancellationTokenSource();
        localProofCancellation = cancellation;
        try
        {
            // Rows are read one after another; cancellation is checked between rows and again
            // before returning.
            var proofs = await Task.Run(() =>
            {
                var results = new List<LocalProofResult>(captured.Length);
                foreach (var item in captured)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    results.Add(ReadLocalProof(snapshot, item.Rfc, item.Progress, cancellation.Token));
                }
                cancellation.Token.ThrowIfCancellationRequested();
                return results;
            }, cancellation.Token);
            // Drops every result if the batch snapshot, the scope revision or the row set changed,
            // or if any row received a new progress object meanwhile; applying them then would
            // overwrite newer state.
            if (cancellation.IsCancellationRequested || localProofClosed || busy || locked
                || closing || !ReferenceEquals(prepared, snapshot) || scopeRevision != revision || rows.Count != captured.Length
                || captured.Any(item => !rows.Contains(item.Row) || !ReferenceEquals(item.Row.Progress, item.Progress))) return;
            // updating is raised while the rows are applied and restored afterwards, even if Apply
            // throws.
            bool oldUpdating = updating; updating = true;
            try { for (int i = 0; i < captured.Length; i++) captured[i].Row.Apply(
                SatBatchPresentation.KeepIssue(proofs[i].Progress, captured[i].Progress), false); }
            finally { updating = oldUpdating; }
            // True when any exportable row still has a pending or unverified publication.
            publicationUnknown = proofs.Any(value => value.Available
                && (value.Progress.PublicationPending || !value.Progress.PublicationVerified));
            Update();
        }
        catch (OperationCanceledException) { }
        finally { lastLocalProofUtc = DateTimeOffset.UtcNow; if (ReferenceEquals(localProofCancellation, cancellation)) localProofCancellation = null; }
    }
    private void Tick()
    {
        var now = DateTimeOffset.UtcNow;
        // Access is expired before the clocks are redrawn, so a row that expires at this tick
        // already shows as expired.
        foreach (var row in rows) row.ExpireAccess(now);
        foreach (var row in rows) row.RefreshClock(now, busy && networkSession);
        if (!busy)
        {
            // Only an idle window with a batch, no running refresh, no lock and no pending close
            // starts a refresh, at most once every five seconds.
            if (prepared is not null && localProofCancellation is null && !localProofClosed
                && !locked && !closing && now - lastLocalProofUtc >= TimeSpan.FromSeconds(5))
                localProofTask = RefreshLocalProofAsync();
            // The Replace turns the line break into a space, giving "Proceso finalizado Detalles
            // por RFC".
            activity.Text = (prepared is null ? "Sin proceso activo" : "Proceso finalizado\nDetalles por RFC".Replace('\n', ' '))
                + $" · reloj local {now.ToLocalTime():HH:mm:ss}. Abrir la ventana no consulta al SAT.";
        }
        else if (cancellation?.IsCancellationRequested == true)
            activity.Text = $"Deteniendo y guardando avance · reloj {now.ToLocalTime():HH:mm:ss}.";
        else if (!networkSession)
            activity.Text = $"Operación local activa · reloj {now.ToLocalTime():HH:mm:ss}; sin consulta SAT.";
        else
        {
            // Shows the local time of the last finished operation, or a placeholder before the
            // first one.
            string last = lastOperationUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "todavía sin respuesta";
            activity.Text = activePhaseText + " · " +
                $"Seguimiento activo · latido {now.ToLocalTime():HH:mm:ss} · última operación terminada: {last}. Próxima consulta por fila en la lista.";
        }
    }
    /// <summary>
    /// Session events are marshalled to the Dispatcher. On lock or logoff, a running operation is
    /// stopped with the matching reason, or the credentials are cleared when idle; consent is
    /// withdrawn in both cases.
    /// </summary>
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionLogoff or SessionSwitchReason.SessionLock)
            Dispatcher.BeginInvoke(() =>
            {
                locked = true;
                if (busy) RequestStop(e.Reason == SessionSwitchReason.SessionLock
                    ? SatBatchStopReason.WindowsLocked : SatBatchStopReason.WindowsLoggedOff);
                else ClearSessionCredentials();
                InvalidateConsent();
            });
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
            Dispatcher.BeginInvoke(() => { locked = false; Update(); });
    }
    private void OpenResults()
    {
        if (!open.IsEnabled) return;
        // A folder that was deleted or never created is reported instead of launched.
        if (!Directory.Exists(destination.Text))
        {
            status.Text = SatBatchResults.MissingFolder(destination.Text);
            return;
        }
        // Shell execution opens the folder in the default file manager; any failure only changes
        // the status text.
        try { Process.Start(new ProcessStartInfo(destination.Text) { UseShellExecute = true }); }
        catch (Exception) { status.Text = "No se pudo abrir la carpeta. Los archivos guardados se conservan."; }
    }
    /// <summary>
    /// Caches the disk check for five seconds per destination and RFC list. For example, the same
    /// folder and RFCs checked twice within five seconds return the cached answer without touching
    /// the disk.
    /// </summary>
    private bool FilesOnDisk()
    {
        string key = destination.Text + "|" + string.Join(",", rows.Select(r => r.Rfc));
        if (key != filesCheckedFor || DateTime.UtcNow - filesCheckedUtc > TimeSpan.FromSeconds(5))
        {
            filesCheckedFor = key; filesCheckedUtc = DateTime.UtcNow;
            filesOnDisk = SatBatchResults.HasFiles(destination.Text, rows.Select(r => r.Rfc));
        }
        return filesOnDisk;
    }
    private void OnRowsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => SyncRows();
    private void OnPeriodSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the fourth period option shows the date fields. Any period change invalidates
        // consent.
        dates.Visibility = period.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        InvalidateConsent();
    }
    private void OnScopeSelectionChanged(object sender, SelectionChangedEventArgs e) => InvalidateConsent();
    private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e) => InvalidateConsent();
    /// <summary>
    /// The async void handlers await their task, so its exceptions are raised on the UI dispatcher.
    /// </summary>
    private async void OnRecover305Click(object sender, RoutedEventArgs e) => await Recover305Async();
    private void OnAddClick(object sender, RoutedEventArgs e) => Add();
    private void OnEditClick(object sender, RoutedEventArgs e) => Edit();
    private void OnRemoveClick(object sender, RoutedEventArgs e) => Remove();
    private void OnLoadClick(object sender, RoutedEventArgs e) => Load();
    private void OnResetClick(object sender, RoutedEventArgs e) => Reset();
    private void OnImportExcelClick(object sender, RoutedEventArgs e) => ImportExcel();
    private async void OnOpenSavedRfcsClick(object sender, RoutedEventArgs e) => await OpenSavedRfcsAsync();
    private void OnSaveSelectedRfcClick(object sender, RoutedEventArgs e) => SaveSelectedRfc();
    private void OnChooseDestinationClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta para los resultados de todos los RFC" };
        if (dialog.ShowDialog(this) == true)
        {
            // The normalized folder is what is stored. When Normalize reports that an RFC's own
            // folder was picked, the user is told where results will actually go.
            var (folder, rfcFolderChosen) = SatBatchOutputFolder.Normalize(dialog.FolderName);
            destination.Text = folder;
            InvalidateConsent();
            if (rfcFolderChosen)
                status.Text = "Elegiste la carpeta de un RFC. Los resultados se guardarán en «" + folder + "», donde cada RFC tiene su propia carpeta.";
        }
    }
    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        // With no rows ready to start but a prepared batch, Start publishes the local results
        // instead of starting a run.
        if (Selection().Ready.Length == 0 && prepared is not null) await PublishLocalAsync(false);
        else await StartAsync();
    }
    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        RequestStop(SatBatchStopReason.UserStop);
        // Disabled at once so a second click cannot send another stop request while the stop is
        // underway.
        stop.IsEnabled = false;
        status.Text = "Deteniendo y conservando el avance…";
    }
    private void OnOpenResultsClick(object sender, RoutedEventArgs e) => OpenResults();
    private void OnTableSelectionChanged(object sender, SelectionChangedEventArgs e) => Update();
    private async void OnPublishClick(object sender, RoutedEventArgs e) => await PublishLocalAsync(false);
}
