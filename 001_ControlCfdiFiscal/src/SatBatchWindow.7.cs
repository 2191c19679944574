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
    private async void StartAsync(object? sender, RoutedEventArgs? e)
    {
        // Re-entry guard: the handler is async void, so a second click during the awaits below
        // would start a parallel run; startingExecution is reset only by the outer finally.
        if(!start.IsEnabled || busy || startingExecution) return;
        startingExecution = true;
        try
        {
            // Waits for any local proof still running before the scope is read, so the selection
            // sees its result.
            await (localProofTask ?? Task.CompletedTask);
            // Earlier execution state is released unless this start continues the same prepared
            // job folder that recovery left and that folder is still known to SatExecutionMemory.
            if(prepared is null || prepared.JobFolder != recoveryContinuationRoot
                || SatExecutionMemory.Find(prepared.JobFolder) is null)
                ReleasePreviousExecution();
            recoveryContinuationRoot = null;
            // Access windows are re-expired against the current clock before the selection is
            // computed, so a row whose access lapsed while idle is not counted as ready.
            foreach(var row in rows) row.ExpireAccess(DateTimeOffset.UtcNow);
            var selection = Selection();
            if(!selection.CanStart(consent.IsChecked == true, reviewedMissing.IsChecked == true)) return;
            if(!LicensingAccess.EnsureBatch(this, selection.Ready)) return;
            if(generatePdf.IsChecked == true && !LicensingAccess.EnsurePdfOrPrint(this)) return;
            var authorizedRevision = scopeRevision;
            IDisposable? ownership = null;
            var saved = rows.Where(r => r.IsRequested).Select(r => r.Rfc).ToArray();
            // Rows left out of this session are marked NeedsAttention with a reason, keeping any
            // SAT 305 count so a later explicit recovery still sees it.
            foreach(var rfc in selection.Missing)
            {
                var row = rows.Single(r => r.Rfc == rfc);
                var rejected305 = row.Progress?.Rejected305Count ?? 0;
                row.Apply((row.Progress ?? new(rfc, GeneralSatBatchState.NeedsAttention, 0, null, "", null)) with
                { State = GeneralSatBatchState.NeedsAttention, Message = rejected305 > 0 ? "SAT 305 pendiente de recuperación explícita; excluido de esta sesión." : "Pendiente sin e.firma; excluido expresamente de esta sesión.", Rejected305Count = rejected305 }, false);
            }
            // Only requested rows enter the deadline map; each of them must already have an
            // AccessUntilUtc value, or the null-forgiving Value throws.
            var deadlines = rows.Where(r => r.IsRequested).ToDictionary(r => r.Rfc, r => r.AccessUntilUtc!.Value);
            // The token is cancelled at the latest access deadline; an already past deadline gives
            // a zero delay, which cancels almost at once. Example: deadlines at 10:00 and 10:20,
            // now 10:05, gives a 15-minute timeout.
            var soft = deadlines.Values.Max();
            var time = soft - DateTimeOffset.UtcNow;
            requestedStopReason = null; busy = true; networkSession = true; cancellation = new(time>TimeSpan.Zero?time:TimeSpan.Zero); Update();
            var token = cancellation.Token;
            status.Text = "Preparando y guardando el lote localmente…";
            var rejected = false;
            var phaseMeasurementFailed = false;
            LedgerSnapshot? phaseLedger = null;
            var terminalReason = SatBatchStopReason.LocalFailure;
            var fase10Trace = new SatBatchSessionTrace(runtime.JobFolder, runtime.UtcNow);
            runtime.Metrics.Clear();
            SatPublicationQueue? publicationQueue = null;
            var publicationOutcomes = new ConcurrentDictionary<string, SatPublicationOutcome>();
            var publicationStamps = new ConcurrentDictionary<string, string>();
            var networkProgress = new ConcurrentDictionary<string, GeneralSatBatchProgress>();
            long operationGeneration = 0; var acceptPhaseReports = true;
            try
            {
                await (localProofTask ?? Task.CompletedTask); token.ThrowIfCancellationRequested();
                phaseLedger = runtime.Metrics.Measure("Preparación de lote");
                var selectedPeriod = prepared is null ? ResolvePeriod(runtime.UtcNow) : null;
                if(selectedPeriod is not null)
                {
                    var notice = SatBatchPeriodNotice.Check(selectedPeriod.RequestedFrom);
                    if(notice is not null) throw new ArgumentException(notice);
                }
                var root = SubmissionStoragePath.Check(destination.Text);
                var pdf = generatePdf.IsChecked == true;
                var credentials = rows.Select(r=>r.Credential).ToArray();
                // Ownership of the output root is claimed only when some row is requested, and it
                // is released in the finally block after the queue has been drained.
                if(saved.Length>0) ownership = await Task.Run(()=>SatExecutionMemory.Claim(root, rows.Where(r=>r.IsRequested).Select(r=>r.Credential)), token);
                await runtime.BeforePrepareAsync(token); token.ThrowIfCancellationRequested();
                // A fresh batch is prepared only when nothing is prepared yet; a prepared batch is
                // reused with each entry's Resume classification recomputed.
                var candidate = prepared; if(candidate==null) candidate = await Task.Run(()=>runtime.PrepareBatch(selectedPeriod,root,pdf,credentials),token);
                else candidate = candidate with{Entries=candidate.Entries.Select(e=>e with{Resume=OperationDiagnostics.ClassifyResume(e)}).ToArray()};
                token.ThrowIfCancellationRequested();
                var path = await Task.Run(()=>runtime.SaveBatch(candidate),token);
                token.ThrowIfCancellationRequested();
                // prepared and savedPath change only after SaveBatch returns, so a cancelled or
                // failed save leaves the earlier batch in place.
                prepared = candidate; savedPath = path;
                phaseLedger.Dispose();
                phaseLedger = null;
                ShowPeriod();
                status.Text = "Seguimiento activo. Los recuentos actuales y las horas de cada RFC se actualizan en la lista. Lote guardado: " + savedPath;
                var snapshot = candidate;
                var credentialsByRfc = credentials.ToDictionary(r => r.Rfc);
                var jobStore = new GeneralSatJobStore(snapshot.JobFolder);
                var resumeCommits = new List<(string JobId, UnconfirmedRetryDecision Decision)>();
                var uncertain = new List<(string Rfc, UnconfirmedRetryCandidate Candidate)>();
                // Entries using ServiceFielCredential are skipped when looking for unconfirmed
                // retries.
                foreach(var entry in snapshot.Entries.Where(entry => entry.Credential.Auth is not ServiceFielCredential))
                {
                    var found = await Task.Run(() => UnconfirmedRetryClassifier.Classify(jobStore.Open(entry.JobId), entry.Credential, snapshot.Range, snapshot.ObservedPeriods, snapshot.RequestedType, snapshot.CoverageSplits, snapshot.UserSplitLimits), token);
                    token.ThrowIfCancellationRequested(); uncertain.AddRange(found.Select(c => (entry.Credential.Rfc, c)));
                }
                if(uncertain.Count>0)
                {
                    var confirmations = runtime.ConfirmUnconfirmedStart(this, uncertain.Select(c=>c.Candidate).ToArray());
                    token.ThrowIfCancellationRequested();
                    // A null answer means the user declined the start; the return still runs the
                    // finally block, which clears or expires credentials.
                    if(confirmations is null) { status.Text="Inicio cancelado; historial y acceso vigente conservados. No se prepararon ni enviaron nuevas solicitudes."; return; }
                    // Each confirmation is matched back to its RFC by candidate reference
                    // equality; the first match wins.
                    resumeCommits.AddRange(confirmations.Select(c=>( uncertain.First(u=>u.Candidate==c.Candidate).Rfc, c)));
                }
                foreach(var decision in resumeCommits)
                {
                    token.ThrowIfCancellationRequested();
                    await Task.Run(()=>CommitUnconfirmedResume(snapshot, jobStore, decision.Decision), token);
                }
                token.ThrowIfCancellationRequested();
                // Output folders for every entry are resolved before publishing starts.
                foreach(var entry in snapshot.Entries) GeneralSatBatchOutput.FolderFor(snapshot.OutputFolder, jobStore.Open(entry.JobId));
                publicationQueue = new(PublishAsync, PublicationReady, token);
                IProgress<GeneralSatBatchProgress> reporter = new Progress<GeneralSatBatchProgress>(ApplyPublication);
                using var session = runtime.BeginSession();
                var runner = new GeneralSatBatch(selection.Ready, RunNextAsync, ()=>runtime.UtcNow, runtime.DelayAsync, rfc => deadlines.TryGetValue(rfc, out var until) ? until : null);
                var results = await Task.Run(()=>runner.RunAsync(token, reporter),token);
                // The queue is drained without cancellation first, so its Failure can be checked
                // before the results are applied.
                await publicationQueue.FinishAsync(false);
                if(publicationQueue.Failure!=null) throw new InvalidOperationException("La cola local requiere revisión ("+publicationQueue.Failure+"); el avance SAT y los originales se conservan.");
                // After this point, late progress reports must no longer overwrite the final
                // results.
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
                terminalReason = rows.All(r=>r.Finished)?SatBatchStopReason.Completed:publicationOutcomes.Values.Any(o=>o.Issue!=null)?SatBatchStopReason.PublicationNeedsAttention:rows.Any(r=>r.Progress?.State==GeneralSatBatchState.Expired)?SatBatchStopReason.SatDeadline:rows.Any(r=>r.Progress?.State==GeneralSatBatchState.Blocked)?SatBatchStopReason.RemoteBlock:rows.Any(r=>r.Progress?.State==GeneralSatBatchState.Uncertain)?SatBatchStopReason.Unresolved:SatBatchStopReason.Partial;
            }
            catch(SatBatchScopeChangedException ex){rejected=true;phaseMeasurementFailed=true;terminalReason=SatBatchStopReason.ScopeChanged;status.Text="Proceso finalizado\nDetalles por RFC\n"+ex.Message;}
            catch(OperationCanceledException){rejected=true;terminalReason=requestedStopReason ?? (DateTimeOffset.UtcNow>=soft?SatBatchStopReason.SatDeadline:SatBatchStopReason.UserCancellation);status.Text=SatBatchCompletion.Stopped(terminalReason);}
            catch(ArgumentException ex){rejected=true;terminalReason=SatBatchStopReason.PreparationRejected;status.Text="Proceso finalizado\nDetalles por RFC\nNo se pudo iniciar: "+ex.Message;}
            catch(Exception ex){rejected=true;terminalReason=publicationQueue?.Failure!=null?SatBatchStopReason.PublicationNeedsAttention:SatBatchStopReason.LocalFailure;status.Text="Proceso finalizado\nDetalles por RFC\nNo se pudo completar el proceso: "+ImporterFailure.Describe(ex)+" Los archivos ya guardados se conservan.";}
            finally
            {
                // A cancellation may arrive while the exporter is outside the batch phase,
                // so the queue must be flushed and stopped on every exit path.
                if(publicationQueue!=null)
                {
                    await publicationQueue.FinishAsync(rejected || token.IsCancellationRequested); await publicationQueue.DisposeAsync();
                }
                acceptPhaseReports = false;
                // An entry with no recorded outcome counts as not done and needing attention.
                var outcomes = (prepared?.Entries??Array.Empty<GeneralSatBatchEntry>()).Select(entry=>{var done=publicationOutcomes.TryGetValue(entry.JobId,out var o);return new SatBatchJobOutcome(entry.JobIdentifier,done,done&&o.Issue==null,done?o.Issue:null,!done||o.Issue!=null);}).ToArray();
                // An explicit stop request overrides the reason derived from the results.
                fase10Trace.Complete(requestedStopReason ?? terminalReason, runtime.UtcNow, outcomes);
                phaseLedger?.Dispose();
                if(!await Task.Run(()=>runtime.Metrics.Save(runtime.MetricsFolder)) && !closing)
                    status.Text += " No se guardó la medición de fases; las salidas publicadas se conservan.";
                cancellation.Dispose(); cancellation = null;
                busy=false;networkSession=false;
                // Credentials are cleared after a rejected run, a cancellation, a lock or a close.
                // A scope change sets both flags, so it falls to the else branch, which keeps
                // credentials but expires access and consent.
                if(rejected && !phaseMeasurementFailed || token.IsCancellationRequested || locked || closing) ClearSessionCredentials();
                else
                {
                    foreach(var row in rows) row.ExpireAccess(DateTimeOffset.UtcNow);
                    InvalidateConsent();
                }
                if(rejected) publicationUnknown = HasAvailableLocalFiles();
                ownership?.Dispose();
                Update();Tick();
                // Close is deferred until now so that a close requested during the run happens
                // only after cleanup.
                if(closing)Close();
            }
        }
        finally { startingExecution=false;Update(); }
    }
}
