/*
 * Runs a download cycle for up to ten RFCs one at a time and decides after each cycle whether the
 * RFC stays open and when to poll it again. RunAsync keeps one GeneralSatBatchProgress snapshot
 * per RFC in a dictionary, replaces it after each step and reports each change through the
 * optional IProgress. The injected cycle delegate does the SAT work and returns a
 * GeneralSatBatchStep. Observe turns that step into the next snapshot, and
 * SatBatchPresentation.Observe has the last word on it. Clock, delay and access deadline can all
 * be injected, and one instance allows only one RunAsync at a time.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Immutable snapshot; every new state is built with a with expression, so any property not set
/// there carries over from the previous snapshot.
/// </summary>
internal sealed record GeneralSatBatchProgress(
    string Rfc,
    GeneralSatBatchState State,
    int Cycles,
    DateTimeOffset? NextCheckUtc,
    string Message,
    string? ExcelPath = null)
{
    internal int Rejected305Count { get; init; }
    internal DateTimeOffset? LastCheckUtc { get; init; }
    internal bool CredentialFailure { get; init; }
    internal bool LocalComplete { get; init; }
    internal bool PublicationPending { get; init; }
    internal int PublishedXml { get; init; }
    internal string? RecoveryPath { get; init; }
    internal bool HasRemainingWork { get; init; }
    internal bool PartialCoverage { get; init; }
    internal int PendingQueries { get; init; }
    internal int ReviewQueries { get; init; }
    internal bool PublicationVerified { get; init; }
    internal string? PublicationStamp { get; init; }
    internal int UnconfirmedQueries { get; init; }
    internal bool XmlComplete { get; init; }
    internal int PendingMetadataQueries { get; init; }
    internal int ReviewMetadataQueries { get; init; }
    internal SatBatchStopReason? StopReason { get; init; }
    internal bool? NetworkEligible { get; init; }
    internal string XmlSummary { get; init; } = "";
    /// <summary>
    /// RunAsync fills this only on a local failure, and stores the exception's type name, not its
    /// message.
    /// </summary>
    internal string TechnicalDetails { get; init; } = "";
    internal string ReviewReason { get; init; } = "";
    internal bool ManualRetryPossible { get; init; }
    internal bool ConfirmedResponseRetryPossible { get; init; }

    public override string ToString()
        => "Avance del lote SAT (identidades omitidas)";
}

internal sealed partial class GeneralSatBatch
{
    /// <summary>
    /// Copied at construction, so later changes to the caller's sequence do not reach the batch;
    /// results come back in this order.
    /// </summary>
    private readonly string[] rfcs;
    private readonly Func<string, CancellationToken, Task<GeneralSatBatchStep>> cycle;
    private readonly Func<DateTimeOffset> now;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<string, DateTimeOffset?>? accessUntil;
    /// <summary>
    /// 1 while RunAsync runs; it is set and cleared atomically.
    /// </summary>
    private int active;

    internal GeneralSatBatch(
        IEnumerable<string> rfcs,
        Func<string, CancellationToken, Task<GeneralSatBatchStep>> cycle,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        // Caducidad del acceso temporal del RFC.
        Func<string, DateTimeOffset?>? accessUntil = null)
    {
        this.rfcs = rfcs.ToArray();
        // Needs 1 to 10 RFCs with no ordinal duplicates, each passing ValidateRfc; RunAsync keys
        // its dictionary by RFC.
        if (this.rfcs.Length is < 1 or > 10
            || this.rfcs.Distinct(StringComparer.Ordinal).Count() != this.rfcs.Length)
            throw new ArgumentException("El lote admite de 1 a 10 RFC distintos.");
        foreach (string rfc in this.rfcs)
            SatDownloadQuery.ValidateRfc(rfc);
        this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
        // Default to the system UTC clock and Task.Delay; replacing both drives time from outside.
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        this.accessUntil = accessUntil;
    }

    public override string ToString()
        => "Descarga secuencial de hasta diez RFC (datos omitidos)";

    /// <summary>
    /// A new exception per call; its SESION_VENCIDA code is what RunAsync checks to report an
    /// expiry rather than a credential problem.
    /// </summary>
    private static SatBatchCredentialException Expired()
        => new SatBatchCredentialException("SESION_VENCIDA",
            "Venció el acceso temporal de esta sesión; vuelve a habilitar el RFC para continuar.");

    /// <summary>
    /// Null when there is no deadline delegate or no deadline for the RFC, which RunAsync treats as
    /// no expiry.
    /// </summary>
    private DateTimeOffset? AccessUntilOf(GeneralSatBatchProgress state)
        => accessUntil?.Invoke(state.Rfc);

    internal Task<GeneralSatBatchProgress[]> RunAsync(CancellationToken token, IProgress<GeneralSatBatchProgress>? progress = null)
        => RunAsync(240, progress, token);

    /// <summary>
    /// Runs one RFC at a time. The RFC with the earliest next check goes first, an RFC that SAT
    /// left waiting yields to the others, and the loop sleeps only when every open RFC is waiting.
    /// Each RFC stops on its own: local XML finished, review, refused access, expired session or
    /// maxCycles cycles. Results come back in the order the RFCs were given.
    /// </summary>
    internal async Task<GeneralSatBatchProgress[]> RunAsync(int maxCycles, IProgress<GeneralSatBatchProgress>? progress, CancellationToken token)
    {
        if (maxCycles < 1) throw new ArgumentOutOfRangeException(nameof(maxCycles));
        // Exchange returns the previous flag, so a second concurrent or nested run fails at once;
        // the finally block clears the flag even on exception or cancellation.
        if (Interlocked.Exchange(ref active, 1) != 0) throw new InvalidOperationException("El lote ya está en ejecución.");
        try
        {
            var states = rfcs.ToDictionary(r => r, r => new GeneralSatBatchProgress(r, GeneralSatBatchState.Connecting, 0, null, "En cola"), StringComparer.Ordinal);
            var open = rfcs.ToList();
            // Stop stores the final snapshot, removes the RFC from the open list and reports it; a
            // stopped RFC is never picked again.
            void Stop(GeneralSatBatchProgress state) { states[state.Rfc] = state; open.Remove(state.Rfc); progress?.Report(state); }
            while (open.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                // OrderBy is stable, so RFCs without a next check keep the order they were given.
                var state = open.Select(r => states[r]).OrderBy(p => p.NextCheckUtc ?? DateTimeOffset.MinValue).First();
                // The cap is tested before any wait, so an RFC that used up its cycles stops at
                // once, even while SAT still has it waiting.
                if (state.Cycles >= maxCycles)
                {
                    Stop(state with { State = GeneralSatBatchState.CycleLimit, StopReason = SatBatchStopReason.FollowUpLimit, HasRemainingWork = true,
                        Message = "Terminó el seguimiento de esta sesión; el avance y los folios se conservan." });
                    continue;
                }
                if (state.NextCheckUtc is { } due && due > now())
                {
                    // Every open RFC is waiting. The wait never runs past the RFC's access window,
                    // so an expired session is reported at its deadline, not after the next check.
                    var until = AccessUntilOf(state);
                    // Example: due 10:05, access until 10:02, now 10:00, so the wait is 2 minutes.
                    // A target already past gives a zero wait.
                    var wait = (until is { } end && end < due ? end : due) - now();
                    await delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, token).ConfigureAwait(false);
                    // A missing or still valid deadline sends the loop back to choose again. A
                    // deadline that has passed falls through, and the check before the cycle
                    // throws Expired, so the RFC stops as Expired.
                    if (until is null || until > now()) continue;
                }
                // Connecting is reported before the deadline check, so an RFC that then stops as
                // expired first shows as connecting.
                states[state.Rfc] = state with { State = GeneralSatBatchState.Connecting, Message = "Consultando al SAT…" };
                progress?.Report(states[state.Rfc]);
                GeneralSatBatchStep step;
                try
                {
                    // Checked again just before the cycle, which also covers RFCs that never
                    // waited.
                    if (AccessUntilOf(state) is { } until && until <= now()) throw Expired();
                    step = await cycle(state.Rfc, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (SatBatchCredentialException exception)
                {
                    // SESION_VENCIDA becomes Expired with AccessExpired. Any other code becomes
                    // NeedsAttention marked as a credential failure. Both keep HasRemainingWork
                    // and clear the next check.
                    bool expired = exception.Code == "SESION_VENCIDA";
                    Stop(state with
                    {
                        State = expired ? GeneralSatBatchState.Expired : GeneralSatBatchState.NeedsAttention,
                        StopReason = expired ? SatBatchStopReason.AccessExpired : SatBatchStopReason.AccessRequired,
                        CredentialFailure = !expired, HasRemainingWork = true, NextCheckUtc = null,
                        Message = exception.SafeDescription
                    });
                    continue;
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException
                    or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
                {
                    Stop(state with
                    {
                        State = GeneralSatBatchState.NeedsAttention, StopReason = SatBatchStopReason.LocalFailure,
                        NextCheckUtc = null, Message = "La operación requiere revisión local; el avance y los paquetes se conservan.",
                        TechnicalDetails = exception.GetType().Name
                    });
                    continue;
                }
                // Cycles grows only when the cycle returned a step, and Observe already sees the
                // incremented count.
                var next = Observe(state with { Cycles = state.Cycles + 1 }, step);
                // Any state other than Waiting, including Publishing, Blocked and Expired, ends
                // the RFC; a Waiting one stays open with its new next check.
                if (next.State != GeneralSatBatchState.Waiting) { Stop(next); continue; }
                states[state.Rfc] = next;
                progress?.Report(next);
            }
            // Results follow the constructor's order, not the order in which RFCs stopped.
            return rfcs.Select(r => states[r]).ToArray();
        }
        finally { Volatile.Write(ref active, 0); }
    }

    /// <summary>
    /// Only a workflow that SAT left waiting keeps the RFC open; a workflow with immediate work
    /// (Pending) is also kept open, with no next check, so it runs again at once.
    /// </summary>
    private GeneralSatBatchProgress Observe(GeneralSatBatchProgress state, GeneralSatBatchStep step)
    {
        var value = step.Workflow;
        // Local completion wins over every other outcome: a finished RFC goes to Publishing, which
        // stops it, even if the step also reports expiry.
        bool finished = value.XmlLocallyFinished || value.State == GeneralSatWorkflowState.LocallyFinished;
        // Separates a review caused by submissions without acknowledgement (Uncertain) from any
        // other review, which falls to NeedsAttention.
        bool unconfirmed = value.Requests.Any(r => r.State == GeneralSatRequestState.Unconfirmed);
        var (next, text) = finished ? (GeneralSatBatchState.Publishing, "Descarga local terminada; falta guardar y comprobar XML y Excel.")
            : step.AccessExpired ? (GeneralSatBatchState.Expired, Expired().Message)
            : value.State switch
            {
                GeneralSatWorkflowState.Waiting => (GeneralSatBatchState.Waiting, "Esperando respuesta del SAT; se consulta a la hora indicada."),
                GeneralSatWorkflowState.Pending => (GeneralSatBatchState.Waiting, "El trabajo tiene pendientes; continúa en este ciclo."),
                GeneralSatWorkflowState.RequiresAccess => (GeneralSatBatchState.Blocked, "El SAT no permitió continuar con esta e.firma; revisa su vigencia y los archivos."),
                GeneralSatWorkflowState.RequiresReview when unconfirmed => (GeneralSatBatchState.Uncertain, "Hay envíos sin acuse del SAT; revisa el detalle antes de un nuevo intento."),
                GeneralSatWorkflowState.InUse => (GeneralSatBatchState.NeedsAttention, "Otro proceso está utilizando el trabajo de este RFC."),
                _ => (GeneralSatBatchState.NeedsAttention, "La respuesta del SAT requiere revisión; no se reenvía automáticamente.")
            };
        // A failed publication overrides the chosen state and text, using EvidenceIssue when the
        // step gives no issue.
        if (step.PublicationFailed) (next, text) = (GeneralSatBatchState.NeedsAttention, "Publicación local pendiente de revisión: " + (step.PublicationIssue ?? GeneralSatBatchOutput.EvidenceIssue));
        bool waiting = next == GeneralSatBatchState.Waiting;
        // StopReason takes the first match among publication failure, then expiry, then
        // NeedsAttention or Uncertain, else null. LastCheckUtc is the latest time across tracking
        // checks and request responses, skipping nulls, and keeps the previous value when none
        // exists. The result then passes through SatBatchPresentation.Observe with the workflow.
        return SatBatchPresentation.Observe(state with
        {
            State = next,
            // A Waiting workflow without a time of its own waits 30 s, so a missing hint never
            // turns into a tight loop against the SAT.
            NextCheckUtc = !waiting ? null : value.State == GeneralSatWorkflowState.Pending ? null : value.NextCheckUtc ?? now() + TimeSpan.FromSeconds(30),
            Message = text + $" Pendientes: {value.PendingQueries}; revisión: {value.ReviewQueries}.",
            ExcelPath = step.ExcelPath,
            Rejected305Count = value.Requests.Count(r => r.State == GeneralSatRequestState.Rejected305),
            CredentialFailure = value.State == GeneralSatWorkflowState.RequiresAccess,
            LocalComplete = finished, XmlComplete = value.XmlLocallyFinished,
            PublicationPending = step.PublicationQueued || step.PublicationFailed || (finished && step.PartialFilesAvailable),
            HasRemainingWork = waiting || value.CanContinueSafely,
            PendingQueries = value.PendingQueries, ReviewQueries = value.ReviewQueries,
            PendingMetadataQueries = value.PendingMetadataQueries, ReviewMetadataQueries = value.ReviewMetadataQueries,
            StopReason = step.PublicationFailed ? SatBatchStopReason.PublicationFailed
                : step.AccessExpired ? SatBatchStopReason.AccessExpired
                : next is GeneralSatBatchState.NeedsAttention or GeneralSatBatchState.Uncertain ? SatBatchStopReason.PendingReview : null,
            LastCheckUtc = value.Tracking.Select(t => t.LastCheckUtc)
                .Concat(value.Requests.Select(r => r.LastResponseUtc)).Max() ?? state.LastCheckUtc
        }, value);
    }
}
