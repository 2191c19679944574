/*
 * Runs one submission of a mass download request, with an explicit consent step first, and records
 * the result. SubmitAsync passes the request to the send delegate together with a reserve
 * callback. Reserving marks the request as sending and writes a journal reservation; it is what
 * separates "never sent" from "sent but unconfirmed". After send returns, the outcome is saved to
 * the journal and mapped to a final state. Dispose cancels an attempt in flight through a shared
 * lifetime token, and whichever of Dispose or SubmitAsync finishes last disposes that token.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Drives one submission attempt through the states AwaitingConsent, Ready, InProgress and then a
/// final state. A session never submits twice; a second SubmitAsync finds a state other than Ready
/// and throws.
/// </summary>
internal sealed class ExperimentalSubmissionSession : IDisposable
{
    private readonly SatMassDownloadRequest context;
    private readonly SubmissionAttemptJournal? journal;
    /// <summary>
    /// Receives the request, a reserve callback that must run once before anything leaves, and the
    /// linked cancellation token.
    /// </summary>
    private readonly Func<SatMassDownloadRequest, Action, CancellationToken, Task<ExperimentalExchangeResult<ExperimentalSubmission>>> send;
    private SubmissionSessionState state;
    /// <summary>
    /// active is true while SubmitAsync runs, closed is set once by Dispose, and cancelling is true
    /// while Dispose is inside Cancel, so neither side disposes lifetime during that call.
    /// </summary>
    private bool active;
    private bool closed;
    private bool cancelling;
    private readonly object sync = new();
    /// <summary>
    /// Cancelled by Dispose and linked into each attempt, so disposing the session aborts a
    /// submission in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    internal ExperimentalSubmissionSession(SatMassDownloadRequest context,
        Func<SatMassDownloadRequest, CancellationToken, Task<ExperimentalExchangeResult<ExperimentalSubmission>>> send,
        SubmissionAttemptJournal? journal = null)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        ArgumentNullException.ThrowIfNull(send);
        // Wraps a plain sender so the reservation always happens immediately before it is called;
        // with this constructor the journal is optional.
        this.send = (request, reserve, token) =>
        {
            reserve();
            return send(request, token);
        };
        this.journal = journal;
    }

    /// <summary>
    /// Lets the sender decide when to call reserve; with this constructor the journal is required.
    /// </summary>
    internal ExperimentalSubmissionSession(SatMassDownloadRequest context,
        Func<SatMassDownloadRequest, Action, CancellationToken, Task<ExperimentalExchangeResult<ExperimentalSubmission>>> send,
        SubmissionAttemptJournal journal)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        this.send = send ?? throw new ArgumentNullException(nameof(send));
        this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
    }

    internal SubmissionSessionState State { get { lock (sync) return state; } }

    internal void ConfirmConsent()
    {
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // Consent only moves AwaitingConsent to Ready. A repeated call, or a call after an
            // attempt has started, throws.
            if (state != SubmissionSessionState.AwaitingConsent)
                throw new InvalidOperationException("El consentimiento sólo se admite antes del intento.");
            state = SubmissionSessionState.Ready;
        }
    }

    internal async Task<ExperimentalExchangeResult<ExperimentalSubmission>> SubmitAsync
    (CancellationToken cancellation = default)
    {
        CancellationTokenSource linked;
        int reserved;
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            cancellation.ThrowIfCancellationRequested();
            if (state != SubmissionSessionState.Ready)
                throw new InvalidOperationException("Se requiere consentimiento y una sesión sin intento previo.");
            linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
            active = true;
            state = SubmissionSessionState.InProgress;
        }
        using (linked)
        {
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                reserved = 0;
                // The callback rejects a second call and marks the stored accepted request as
                // sending when the journal's receipt path has an execution space. It then records
                // the reservation and checks cancellation before and after the journal write.
                var outcome = await send(context, () =>
                {
                    linked.Token.ThrowIfCancellationRequested();
                    if (Interlocked.Exchange(ref reserved, 1) != 0)
                        throw new InvalidOperationException("Sólo se admite una reserva por intento.");
                    if (journal is not null)
                    {
                        var receiptSpace = SatExecutionMemory.Find(journal.PathForReceipt);
                        if (receiptSpace is not null)
                            new AcceptedSatRequestStore(receiptSpace.SharedRoot).MarkSendingIfArmed(context.Query);
                    }
                    journal?.Reserve(context);
                    linked.Token.ThrowIfCancellationRequested();
                }, linked.Token).ConfigureAwait(false);
                // A success or a value without a reservation means the sender skipped reserve;
                // only a failure with no value is accepted unreserved.
                if (reserved == 0 && (outcome.Failure is null || outcome.Value is not null))
                    throw new InvalidOperationException("Una respuesta de envío requiere reserva previa.");
                // Outcomes are stored only when reserved and a journal exists: verification data
                // goes to the receipt store, anything else to the outcome store.
                if (reserved != 0 && journal is not null && outcome.Failure is null && outcome.Value?.Verification is not null)
                    new EncryptedSubmissionReceiptStore().Save(journal, context, outcome);
                else if (reserved != 0 && journal is not null) new EncryptedSubmissionOutcomeStore().Save(journal, context, outcome);
                lock (sync)
                {
                    // A Dispose during the send makes this throw, so the catch keeps the Closed
                    // state that Dispose set.
                    linked.Token.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(closed, this);
                    // No reservation means the request never left, so the state is NotSent.
                    // Otherwise a failure or missing value gives WithoutConfirmation,
                    // verification data gives ReceiptAvailable, and anything else gives
                    // ResponseWithoutTracking.
                    state = reserved == 0
                        ? SubmissionSessionState.NotSent
                        : outcome.Failure is not null || outcome.Value is null
                        ? SubmissionSessionState.WithoutConfirmation
                        : outcome.Value.Verification is not null
                        ? SubmissionSessionState.ReceiptAvailable
                        : SubmissionSessionState.ResponseWithoutTracking;
                    return outcome;
                }
            }
            catch
            {
                // An exception after the attempt began marks it WithoutConfirmation, unless the
                // session is closed and must stay Closed.
                lock (sync)
                    if (!closed) state = SubmissionSessionState.WithoutConfirmation;
                throw;
            }
            finally
            {
                // Dispose skips disposing lifetime while an attempt is active, so this block
                // disposes it when the attempt ends, unless Dispose is still inside Cancel.
                lock (sync)
                {
                    active = false;
                    if (closed && !cancelling) lifetime.Dispose();
                }
            }
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            // A repeated Dispose returns here without cancelling again.
            if (closed) return;
            closed = true;
            cancelling = true;
            state = SubmissionSessionState.Closed;
        }
        // Cancel runs outside the lock, so cancellation callbacks do not run while sync is held;
        // afterwards lifetime is disposed here only if no attempt is active.
        try { lifetime.Cancel(); }
        finally { lock (sync) { cancelling = false; if (!active) lifetime.Dispose(); } }
    }

    public override string ToString()
    {
        return "Sesión experimental (datos omitidos; sin garantía de recepción SAT)";
    }
}
