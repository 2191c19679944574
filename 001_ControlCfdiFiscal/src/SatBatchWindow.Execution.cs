/*
 * Runs one batch execution of the SAT download window. StartAsync checks consent and licensing,
 * saves the prepared batch and asks the user about submissions without receipt. It then drives
 * GeneralSatBatch through RunNextAsync while a SatPublicationQueue publishes finished jobs locally
 * through PublishAsync. Cycles and publications of the same job share one delivery lock, and their
 * results meet in publicationOutcomes, publicationStamps and networkProgress, which
 * PublishProgress merges into each row. On every exit the queue is drained, a session trace and
 * phase metrics are written, and credentials or consent are dropped. RecoverTerminalAsync prepares
 * new attempts offline and marks the batch so the next StartAsync continues it.
 */
using ControlCfdiFiscal.Services;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ControlCfdiFiscal;

internal sealed partial class SatBatchWindow : Window
{
    private async Task StartAsync(object? sender = null, RoutedEventArgs? e = null)
    {
        // The guard also blocks a second Start while an earlier one is still awaiting the proof
        // task, because startingExecution is set before the first await.
        if(!start.IsEnabled || busy || startingExecution) return;
        startingExecution = true;
        try
        {
            // Waits for a pending local proof task, if any, before deciding whether the prepared
            // batch can be reused.
            await (localProofTask ?? Task.CompletedTask);
            // The prepared batch is kept only when RecoverTerminalAsync marked its job folder for
            // continuation and SatExecutionMemory still finds that folder; in every other case the
            // previous execution is released.
            if(prepared is null || prepared.JobFolder != recoveryContinuationRoot
                || SatExecutionMemory.Find(prepared.JobFolder) is null)
                ReleasePreviousExecution();
            // The continuation mark is consumed by this Start whether or not the run goes ahead.
            recoveryContinuationRoot = null;
            // Access windows are expired against the current time before the selection is read, so
            // Selection and CanStart see current access.
            foreach(var row in rows) row.ExpireAccess(DateTimeOffset.UtcNow);
            var selection = Selection();
            if(!selection.CanStart(consent.IsChecked == true, reviewedMissing.IsChecked == true)) return;
            if(!LicensingAccess.EnsureBatch(this, selection.Ready)) return;
            if(generatePdf.IsChecked == true && !LicensingAccess.EnsurePdfOrPrint(this)) return;
            var authorizedRevision = scopeRevision;
            IDisposable? ownership = null;
            // Records the RFCs requested at this point; ownership is claimed below only when at
            // least one exists.
            var saved = rows.Where(r => r.IsRequested).Select(r => r.Rfc).ToArray();
            // RFCs left out are marked NeedsAttention without being run. A nonzero SAT 305
            // rejection count is carried over and selects the recovery message; a zero count
            // selects the other message.
            foreach(var rfc in selection.Missing)
            {
                var row = rows.Single(r => r.Rfc == rfc);
                var rejected305 = row.Progress?.Rejected305Count ?? 0;
                row.Apply((row.Progress ?? new(rfc, GeneralSatBatchState.NeedsAttention, 0, null, "", null)) with
                { State = GeneralSatBatchState.NeedsAttention, Message = rejected305 > 0 ? "SAT 305 pendiente de recuperación explícita; excluido de esta sesión." : "Pendiente sin e.firma; excluido expresamente de esta sesión.", Rejected305Count = rejected305 }, false);
            }
            // Maps each requested RFC to the end of its access. The runner looks deadlines up per
            // RFC, while the session cancellation follows only the latest one.
            var deadlines = rows.Where(r => r.IsRequested).ToDictionary(r => r.Rfc, r => r.AccessUntilUtc!.Value);
            var latestDeadline = deadlines.Values.Max();
            // Example: deadlines 10:00 and 10:30 with now at 10:05 give a 25-minute timeout. If
            // every deadline has passed, the timeout is clamped to zero, the token is cancelled at
            // once, and the cancellation catch reports AccessExpired because now is past
            // latestDeadline.
            var time = latestDeadline - DateTimeOffset.UtcNow;
            // busy and networkSession are set before Update, so the controls are locked while the
            // session runs.
            requestedStopReason = null; busy = true; networkSession = true; cancellation = new(time>TimeSpan.Zero?time:TimeSpan.Zero); Update();
            var token = cancellation.Token;
            status.Text = "Preparando y guardando el lote localmente…";
            var rejected = false;
            var scopeChanged = false;
            IDisposable? phaseLedger = null;
            // LocalFailure is the default, so it is the reason recorded in the trace when the run
            // returns early, for example when the receipt dialog is cancelled.
            var terminalReason = SatBatchStopReason.LocalFailure;
            var sessionTrace = new SatBatchSessionTrace(runtime.JobFolder, runtime.UtcNow);
            runtime.Metrics.Clear();
            SatPublicationQueue? publicationQueue = null;
            // These dictionaries are written by the queue callbacks and the runner off the UI
            // thread, which is why they are concurrent. Outcomes and stamps are keyed by job id;
            // network progress is keyed by RFC.
            var publicationOutcomes = new ConcurrentDictionary<string, SatPublicationOutcome>();
            var publicationStamps = new ConcurrentDictionary<string, string>();
            var networkProgress = new ConcurrentDictionary<string, GeneralSatBatchProgress>();
            // acceptPhaseReports is turned off once the final results are applied, so late
            // progress or publication callbacks cannot overwrite them.
            long operationGeneration = 0; var acceptPhaseReports = true;
            try
            {
                // Awaited again after the token exists, so a cancellation at this point is handled
                // by the catches below.
                await (localProofTask ?? Task.CompletedTask); token.ThrowIfCancellationRequested();
                phaseLedger = runtime.Metrics.Measure("Preparación de lote");
                // A period is resolved only when there is no prepared batch, and a reused batch
                // keeps its own period. A period notice is thrown as ArgumentException, which ends
                // up reported as PreparationRejected.
                var selectedPeriod = prepared is null ? ResolvePeriod(runtime.UtcNow) : null;
                if(selectedPeriod is not null)
                {
                    var notice = SatBatchPeriodNotice.Check(selectedPeriod.RequestedFrom);
                    if(notice is not null) throw new ArgumentException(notice);
                }
                var root = SubmissionStoragePath.Check(destination.Text);
                var pdf = generatePdf.IsChecked == true;
                var credentials = rows.Select(r=>r.Credential).ToArray();
                // Ownership of the requested credentials under the destination root is claimed off
                // the UI thread and released at the end of the finally block.
                if(saved.Length>0) ownership = await Task.Run(()=>SatExecutionMemory.Claim(root, rows.Where(r=>r.IsRequested).Select(r=>r.Credential)), token);
                await runtime.BeforePrepareAsync(token); token.ThrowIfCancellationRequested();
                // A reused batch is not prepared again; only each entry's Resume classification is
                // recomputed.
                var candidate = prepared; if(candidate==null) candidate = await Task.Run(()=>runtime.PrepareBatch(selectedPeriod,root,pdf,credentials),token);
                else candidate = candidate with{Entries=candidate.Entries.Select(e=>e with{Resume=OperationDiagnostics.ClassifyResume(e)}).ToArray()};
                token.ThrowIfCancellationRequested();
                var path = await Task.Run(()=>runtime.SaveBatch(candidate),token);
                token.ThrowIfCancellationRequested();
                // prepared and savedPath change only after the save has succeeded, so a failed
                // save leaves the previous batch in place.
                prepared = candidate; savedPath = path;
                // Disposed and nulled here so the finally block does not dispose this measurement
                // a second time. When preparation fails before this point, the finally block
                // disposes it.
                phaseLedger.Dispose();
                phaseLedger = null;
                ShowPeriod();
                status.Text = "Seguimiento activo. Los recuentos actuales y las horas de cada RFC se actualizan en la lista. Lote guardado: " + savedPath;
                var snapshot = candidate;
                var credentialsByRfc = credentials.ToDictionary(r => r.Rfc);
                var jobStore = new GeneralSatJobStore(snapshot.JobFolder);
                var resumeCommits = new List<(string JobId, UnconfirmedRetryDecision Decision)>();
                var uncertain = new List<(string Rfc, UnconfirmedRetryCandidate Candidate)>();
                // Every entry's submissions without receipt are listed before anything is sent, so
                // the user decides on all of them at once.
                foreach(var entry in snapshot.Entries)
                {
                    var found = await Task.Run(() => runtime.UnconfirmedCandidates(jobStore, entry.JobId), token);
                    token.ThrowIfCancellationRequested(); uncertain.AddRange(found.Select(c => (entry.Rfc, c)));
                }
                if(uncertain.Count>0)
                {
                    var confirmations = runtime.ConfirmUnconfirmedStart(this, uncertain.Select(c=>c.Candidate).ToArray());
                    token.ThrowIfCancellationRequested();
                    // Returning here still runs the finally block. No queue exists yet to drain;
                    // the trace is written and, unless the window is locked or closing, consent is
                    // invalidated.
                    if(confirmations is null) { status.Text="Inicio cancelado; historial y acceso vigente conservados. No se prepararon ni enviaron nuevas solicitudes."; return; }
                    // Each confirmation is matched back to its RFC through the candidate it
                    // answers; the first matching candidate supplies the RFC.
                    resumeCommits.AddRange(confirmations.Select(c=>( uncertain.First(u=>u.Candidate==c.Candidate).Rfc, c)));
                }
                foreach(var decision in resumeCommits)
                {
                    token.ThrowIfCancellationRequested();
                    // Decisions are committed one at a time before any network work.
                    // CommitUnconfirmedResume reads the session token, so a cancellation stops the
                    // commits that remain.
                    await Task.Run(()=>CommitUnconfirmedResume(snapshot, jobStore, decision.Decision), token);
                }
                token.ThrowIfCancellationRequested();
                // Output folders of every entry are resolved before the queue starts publishing.
                foreach(var entry in snapshot.Entries) GeneralSatBatchOutput.FolderFor(snapshot.OutputFolder, jobStore.Open(entry.JobId));
                publicationQueue = new(PublishAsync, PublicationReady, token);
                // Progress created on the UI thread posts each report back to that thread, so
                // ApplyPublication can change rows directly.
                IProgress<GeneralSatBatchProgress> reporter = new Progress<GeneralSatBatchProgress>(ApplyPublication);
                using var session = runtime.BeginSession();
                // The deadline lookup returns null for an RFC that has no recorded deadline.
                var runner = new GeneralSatBatch(selection.Ready, RunNextAsync, ()=>runtime.UtcNow, runtime.DelayAsync, rfc => deadlines.TryGetValue(rfc, out var until) ? until : null);
                var results = await Task.Run(()=>runner.RunAsync(token, reporter),token);
                // After a normal run this waits for the queued publications. A recorded queue
                // failure is then thrown as InvalidOperationException, and the general catch maps
                // it to PublicationFailed because Failure is set.
                await publicationQueue.FinishAsync(false);
                if(publicationQueue.Failure!=null) throw new InvalidOperationException("La cola local requiere revisión ("+publicationQueue.Failure+"); el avance SAT y los originales se conservan.");
                // Closing the report gate before the final results are applied stops a late
                // Progress post from replacing them.
                acceptPhaseReports=false;
                foreach(var result in results)
                {
                    networkProgress[result.Rfc] = result;
                    rows.Single(r => r.Rfc == result.Rfc).Apply(PublishProgress(result), false);
                }
                await SavePublicationStateAsync(token);
                publicationUnknown = HasAvailableLocalFiles();
                status.Text = SatBatchCompletion.Describe(rows.Select(r=>r.Progress).Where(p=>p!=null).Cast<GeneralSatBatchProgress>().ToArray(),rows.Count);
                // The stop reason is picked by priority: completion, then publication issues,
                // expiry, remote block, uncertain, and otherwise partial.
                // Local steps of this Start. They capture its snapshot, store and queue, so a later
                // Start never receives the reports of an earlier one.
                async Task<GeneralSatBatchStep> RunNextAsync(string rfc, CancellationToken cycleToken)
                {
                    // Each cycle holds the job's delivery lock and a credential opened for that
                    // cycle only, both released right after it. PublishAsync takes the same lock,
                    // so a cycle and a publication of one job never overlap.
                    var entry = snapshot.Entries.Single(e => e.Rfc == rfc);
                    GeneralSatWorkflowResult result;
                    // The delivery lock keeps the local publication of this job out of the cycle.
                    using (await SatXmlDeliverySession.For(jobStore.Root, entry.JobId).AcquireWorkAsync(cycleToken))
                    using (var credential = runtime.OpenCredential(credentialsByRfc[rfc]))
                    using (runtime.Metrics.Measure("Ciclo SAT"))
                        result = await runtime.RunCycleAsync(jobStore, entry.JobId, credential, cycleToken);
                    // Fire-and-forget: the timestamp is written on the UI thread without waiting
                    // for it.
                    _ = Dispatcher.BeginInvoke(() => lastOperationUtc = runtime.UtcNow);
                    // Availability is read after the lock is released, and it decides whether the
                    // result may be published automatically.
                    var availability = runtime.ReadAvailability(jobStore, entry.JobId);
                    var queued = false;
                    if(SatXmlDeliverySession.CanAutoPublishBatch(result, availability))
                    {
                        // A stamp already published is refused by the queue; it still counts as
                        // queued until its outcome has arrived.
                        var stamp = SatPublicationQueue.Stamp(result, availability);
                        publicationStamps[entry.JobId] = stamp;
                        // Example: the job's last outcome carries stamp A and the new stamp is B,
                        // so queued is true even when Enqueue refuses B. It is false only when
                        // Enqueue refuses and the stored outcome already has stamp B.
                        queued = publicationQueue!.Enqueue(new SatPublicationWork(rfc, entry.JobId, stamp, result.XmlLocallyFinished, result.PendingQueries, result.ReviewQueries)
                            { XmlComplete = result.XmlLocallyFinished, PendingMetadataQueries = result.PendingMetadataQueries, ReviewMetadataQueries = result.ReviewMetadataQueries })
                            || !publicationOutcomes.TryGetValue(entry.JobId, out var published) || published.Work.Stamp != stamp;
                    }
                    // PartialFilesAvailable follows whether availability allows an export,
                    // independently of publication.
                    return new GeneralSatBatchStep(result) { PublicationQueued = queued, PartialFilesAvailable = availability.CanExport };
                }
                async Task<SatPublicationOutcome> PublishAsync(SatPublicationWork work, CancellationToken publishToken)
                {
                    using var deliveryLock = await SatXmlDeliverySession.For(jobStore.Root, work.Job).AcquireWorkAsync(publishToken);
                    try
                    {
                        OrganizedOutputResult output;
                        using (runtime.Metrics.Measure("Publicación local"))
                            output = runtime.Publish(jobStore, work.Job, snapshot.OutputFolder, publishToken, pdf);
                        var availability = runtime.ReadAvailability(jobStore, work.Job);
                        // Same rules as the manual publication: a confirmed zero report is no
                        // issue, and only a verified recovery with an Excel per delivery counts.
                        bool review = output.NeedsReview && !GeneralSatBatchOutput.ConfirmedZeroReport(availability, output);
                        bool verified = output.RecoveryPath is not null && output.Deliveries.Count > 0 &&
                            output.Deliveries.All(d => d.ExcelPath is not null) &&
                            runtime.PublicationVerified(new GeneralSatBatchPublication(work.Rfc, output.RecoveryPath), work.Rfc);
                        // The issue is the output's own issue when review is needed, none when
                        // evidence is verified, and the evidence issue otherwise. EvidenceVerified
                        // is carried along for the final job outcome.
                        return new SatPublicationOutcome(work, output, review ? GeneralSatBatchOutput.Issue(output) : verified ? null : GeneralSatBatchOutput.EvidenceIssue)
                            { EvidenceVerified = verified };
                    }
                    catch(Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException
                        or ArgumentException or System.Security.Cryptography.CryptographicException or System.Security.SecurityException)
                    {
                        // The listed local failures are returned as an outcome with no result and
                        // a described issue instead of being thrown; any other exception type
                        // propagates.
                        return new SatPublicationOutcome(work, null, ImporterFailure.Describe(exception));
                    }
                }
                Task PublicationReady(SatPublicationOutcome outcome)
                {
                    // The outcome is stored before the switch to the UI thread, so PublishProgress
                    // and the final job outcomes see it even when the row update is skipped.
                    publicationOutcomes[outcome.Work.Job] = outcome;
                    return Dispatcher.InvokeAsync(() =>
                    {
                        if(outcome.Result is not null) PreloadOutputs.Add(outcome.Result);
                        // The row is refreshed from the last network progress of its RFC, merged
                        // with the new outcome, and only while phase reports are still accepted.
                        if(acceptPhaseReports && networkProgress.TryGetValue(outcome.Work.Rfc, out var current))
                            rows.Single(r => r.Rfc == outcome.Work.Rfc).Apply(PublishProgress(current), true);
                    }).Task;
                }
                void ApplyPublication(GeneralSatBatchProgress progress)
                {
                    if(!acceptPhaseReports) return;
                    networkProgress[progress.Rfc] = progress;
                    // Connecting shows the querying text; every other state shows the waiting
                    // text.
                    activePhaseText = progress.State == GeneralSatBatchState.Connecting ? "Consultando al SAT" : "Esperando al SAT";
                    rows.Single(r => r.Rfc == progress.Rfc).Apply(PublishProgress(progress), true);
                }
                // A newer stamp than the one published means another publication of the RFC is
                // still queued.
                GeneralSatBatchProgress PublishProgress(GeneralSatBatchProgress progress)
                {
                    var job = snapshot.Entries.Single(e => e.Rfc == progress.Rfc).JobId;
                    // Without an outcome, the progress is merged alone. With one, the flag tells
                    // MergeBatch whether a stamp newer than the published one exists.
                    if(!publicationOutcomes.TryGetValue(job, out var outcome)) return SatXmlDeliverySession.MergeBatch(progress);
                    return SatXmlDeliverySession.MergeBatch(progress, outcome, publicationStamps.TryGetValue(job, out var stamp) && stamp != outcome.Work.Stamp);
                }
                // Example: not every row is finished, no outcome has an issue, one row is Expired
                // and another is Blocked. The result is AccessExpired, because expiry is tested
                // before blocking.
                terminalReason = rows.All(r=>r.Finished)?SatBatchStopReason.Completed:publicationOutcomes.Values.Any(o=>o.Issue!=null)?SatBatchStopReason.PublicationFailed:rows.Any(r=>r.Progress?.State==GeneralSatBatchState.Expired)?SatBatchStopReason.AccessExpired:rows.Any(r=>r.Progress?.State==GeneralSatBatchState.Blocked)?SatBatchStopReason.AccessRequired:rows.Any(r=>r.Progress?.State==GeneralSatBatchState.Uncertain)?SatBatchStopReason.PendingReview:SatBatchStopReason.FollowUpLimit;
            }
            catch(SatBatchScopeChangedException ex){rejected=true;scopeChanged=true;terminalReason=SatBatchStopReason.ScopeChanged;status.Text="Proceso finalizado\nDetalles por RFC\n"+ex.Message;}
            catch(OperationCanceledException){rejected=true;terminalReason=requestedStopReason ?? (DateTimeOffset.UtcNow>=latestDeadline?SatBatchStopReason.AccessExpired:SatBatchStopReason.OperationCancelled);status.Text=SatBatchCompletion.Stopped(terminalReason);}
            catch(ArgumentException ex){rejected=true;terminalReason=SatBatchStopReason.PreparationRejected;status.Text="Proceso finalizado\nDetalles por RFC\nNo se pudo iniciar: "+ex.Message;}
            catch(Exception ex){rejected=true;terminalReason=publicationQueue?.Failure!=null?SatBatchStopReason.PublicationFailed:SatBatchStopReason.LocalFailure;status.Text="Proceso finalizado\nDetalles por RFC\nNo se pudo completar el proceso: "+ImporterFailure.Describe(ex)+" Los archivos ya guardados se conservan.";}
            finally
            {
                // A cancellation may arrive while the exporter is outside the batch phase,
                // so the queue must be flushed and stopped on every exit path.
                if(publicationQueue!=null)
                {
                    // FinishAsync receives true when the run was rejected or cancelled, and then
                    // the queue is disposed. This happens before outcomes are gathered, so every
                    // publication that has finished is counted.
                    await publicationQueue.FinishAsync(rejected || token.IsCancellationRequested); await publicationQueue.DisposeAsync();
                }
                acceptPhaseReports = false;
                // Builds one outcome per prepared entry. An entry counts as published only when
                // its outcome has no issue and verified evidence. Its stop reason is the row's own
                // when there is no outcome, PublicationFailed when the outcome has an issue, and
                // none otherwise.
                var outcomes = (prepared?.Entries??Array.Empty<GeneralSatBatchEntry>()).Select(entry=>{var done=publicationOutcomes.TryGetValue(entry.JobId,out var o);var p=rows.FirstOrDefault(r=>r.Rfc==entry.Rfc)?.Progress;return new SatBatchJobOutcome(entry.JobId,p?.State,p?.XmlComplete==true,p?.PendingQueries??0,p?.ReviewQueries??0,p?.PendingMetadataQueries??0,p?.ReviewMetadataQueries??0,done&&o!.Issue==null&&o.EvidenceVerified,!done?p?.StopReason:o!.Issue!=null?SatBatchStopReason.PublicationFailed:null);}).ToArray();
                // A requested stop reason, when one is set, takes precedence over the computed
                // one.
                sessionTrace.Complete(requestedStopReason ?? terminalReason, runtime.UtcNow, outcomes);
                phaseLedger?.Dispose();
                // Metrics are saved off the UI thread. A failed save only appends a note, and the
                // note is skipped while the window is closing.
                if(!await Task.Run(()=>runtime.Metrics.Save(runtime.MetricsFolder)) && !closing)
                    status.Text += " No se guardó la medición de fases; las salidas publicadas se conservan.";
                cancellation.Dispose(); cancellation = null;
                busy=false;networkSession=false;
                // Reads as (rejected and not a scope change) or cancelled or locked or closing;
                // such runs drop the session credentials. A finished run or a scope change keeps
                // them, but access is expired and consent invalidated, so the next Start needs
                // consent again.
                if(rejected && !scopeChanged || token.IsCancellationRequested || locked || closing) ClearSessionCredentials();
                else
                {
                    foreach(var row in rows) row.ExpireAccess(DateTimeOffset.UtcNow);
                    InvalidateConsent();
                }
                if(rejected) publicationUnknown = HasAvailableLocalFiles();
                // Ownership is released only after credentials and rows are settled.
                ownership?.Dispose();
                Update();Tick();
                // A close requested during the run is carried out here, after all cleanup.
                if(closing)Close();
            }
        }
        finally { startingExecution=false;Update(); }
    }

    /// <summary>
    /// Applies one decision on a submission without receipt to the job of its RFC; the history is
    /// kept and nothing is sent here.
    /// </summary>
    private bool CommitUnconfirmedResume(GeneralSatBatchSaved batch, GeneralSatJobStore store, UnconfirmedRetryDecision decision) =>
        runtime.PrepareUnconfirmedRetry(store, batch.Entries.Single(e => e.Rfc == decision.Candidate.Query.RequesterRfc).JobId,
            decision, cancellation?.Token ?? CancellationToken.None);

    /// <summary>
    /// Local preparation, after the user's confirmation, of a new attempt for submissions without
    /// receipt, for confirmed responses that SAT left without a request to follow and for requests
    /// that SAT closed without packages. Nothing is sent; the user authorizes and continues the
    /// same prepared batch afterwards.
    /// </summary>
    private async Task RecoverTerminalAsync(SatBatchRow row)
    {
        // Runs only when a batch is prepared and no other work is running.
        if (prepared is null || busy) return;
        var snapshot = prepared;
        var entry = snapshot.Entries.Single(e => e.Rfc == row.Rfc);
        var store = new GeneralSatJobStore(snapshot.JobFolder);
        bool completed = false;
        // Preparation is offline. busy locks the window, networkSession stays false, and this
        // token source has no timeout.
        busy = true; networkSession = false; cancellation = new CancellationTokenSource(); Update();
        status.Text = "Revisando envíos sin acuse y respuestas sin folio de " + row.Rfc + "; sin conexión SAT.";
        try
        {
            var token = cancellation.Token;
            // Three kinds of candidates are read off the UI thread: submissions without receipt,
            // confirmed responses with no usable request, and requests closed without packages.
            var unconfirmed = await Task.Run(() => runtime.UnconfirmedCandidates(store, entry.JobId), token);
            var confirmed = await Task.Run(() => runtime.ConfirmedResponseCandidates(store, entry.JobId), token);
            var coordinator = new GeneralSatSubmissionCoordinator(store, entry.JobId);
            var terminal = await Task.Run(() => coordinator.ReadTerminalRetryCandidates(), token);
            // The receipt dialog appears only when there are unconfirmed candidates. Otherwise
            // decisions is an empty array, which counts as answered.
            var decisions = unconfirmed.Count == 0 ? Array.Empty<UnconfirmedRetryDecision>() : runtime.ConfirmUnconfirmedStart(this, unconfirmed);
            token.ThrowIfCancellationRequested();
            // A null answer is Cancel; confirmed responses, and requests that SAT closed in a terminal
            // state (code 5000) without packages, are prepared only after their own Yes.
            bool Approved(int count, string what) => count > 0 && decisions is not null && MessageBox.Show(this,
                "Preparar un nuevo intento para " + count + " " + what + " de " + row.Rfc + ".\n" +
                "Los intentos anteriores se conservan. Esta preparación es local; después tendrás que autorizar e iniciar la conexión.",
                "Nuevo intento explícito", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            // Approved asks nothing when the count is zero or the receipt dialog was cancelled.
            // Example: with 2 confirmed responses and a Yes, retryConfirmed is true.
            bool retryConfirmed = Approved(confirmed.Count, "respuesta(s) SAT sin folio utilizable");
            bool terminalConfirmed = Approved(terminal.Count, "solicitud(es) que el SAT cerró sin paquetes (código 5000)");
            // Nothing is prepared after Cancel. The same holds when there were no receipt
            // decisions and both other questions were declined or never asked.
            if (decisions is null || decisions.Count == 0 && !retryConfirmed && !terminalConfirmed)
            {
                status.Text = "Sin cambios: no se preparó ningún intento. El historial se conserva.";
                return;
            }
            // Receipt decisions are prepared first, then confirmed responses, then terminal
            // requests, each off the UI thread. A failure part way through leaves the earlier
            // preparations in the store and completed false.
            foreach (var decision in decisions)
                await Task.Run(() => runtime.PrepareUnconfirmedRetry(store, entry.JobId, decision, token), token);
            if (retryConfirmed)
                foreach (var candidate in confirmed)
                    await Task.Run(() => runtime.PrepareConfirmedResponseRetry(store, entry.JobId, candidate, token), token);
            if (terminalConfirmed)
                foreach (var candidate in terminal)
                    await Task.Run(() => coordinator.PrepareTerminalRetry(candidate, "El usuario autorizó un nuevo intento de la solicitud que el SAT cerró sin paquetes, con los mismos criterios y conservando la evidencia anterior.", token), token);
            // The next Start keeps this execution instead of preparing a new one.
            recoveryContinuationRoot = snapshot.JobFolder;
            // completed turns true only after every preparation and the continuation mark, and it
            // is passed to EndPreparation.
            completed = true;
            status.Text = "Nuevo intento preparado localmente para " + row.Rfc + "; todavía no se envió al SAT. Revisa la lista, autoriza y pulsa Continuar.";
        }
        catch (OperationCanceledException)
        {
            // A cancellation before the end leaves the continuation mark as this call found it.
            status.Text = "Preparación detenida. Conserva el lote y revisa el estado de la fila antes de continuar.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or System.Security.Cryptography.CryptographicException or ArgumentException or UnauthorizedAccessException)
        {
            // The listed local failures are reported in the status, and completed stays false for
            // EndPreparation.
            status.Text = "No se completó la preparación. " + ImporterFailure.Describe(ex) + " El historial se conserva.";
        }
        finally { EndPreparation(row, completed); }
    }
}
