/*
 * Runs a scheduled SAT job for one RFC when a due slot exists that has not been claimed yet.
 * TickAsync reads the plan from the store and finds the latest due slot for the current instant in
 * the configured time zone. It claims that slot in the store, calls the supplied run delegate, and
 * records the outcome with Complete. A single-permit semaphore keeps ticks on the same runner from
 * overlapping, so a second caller returns Running at once instead of waiting.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class ScheduledSatRunner
{
    private ScheduledSatPlanStore store;
    private TimeZoneInfo zone;
    private Func<ScheduledSatPlan, ScheduledSatSlot, CancellationToken,
        Task<ScheduledSatRunResult>> run;
    private readonly SemaphoreSlim gate;
    private readonly TimeProvider clock;

    public ScheduledSatRunner(
        ScheduledSatPlanStore store,
        TimeZoneInfo zone,
        Func<ScheduledSatPlan, ScheduledSatSlot, CancellationToken,
            Task<ScheduledSatRunResult>> run,
        TimeProvider? clock = null)
    {
        this.store = store;
        this.zone = zone;
        this.run = run;
        gate = new SemaphoreSlim(1, 1);
        this.clock = clock ?? TimeProvider.System;
    }

    internal bool IsBusy => gate.CurrentCount == 0;

    internal async Task<ScheduledOutcome> TickAsync(
        string rfc, bool authorized,
        CancellationToken cancellation = default)
    {
        // A zero timeout makes this a try-acquire that returns immediately, so overlapping timer
        // ticks are reported as Running rather than queued.
        if (!await gate.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            return ScheduledOutcome.Running;
        }
        try
        {
            var plan = store.Read(rfc);
            if (plan is null)
            {
                return ScheduledOutcome.Pending;
            }
            if (plan.Enabled is false)
            {
                return ScheduledOutcome.Paused;
            }
            var slot = ScheduledSatCalendar.LatestDue(
                plan, clock.GetUtcNow(), zone);
            // If the last claimed local date is on or after the due slot's date, this slot was
            // already handled, so the stored outcome is returned unchanged.
            if (slot is null || (plan.LastClaimedLocalDate is { } claimed
                && claimed >= slot.LocalDate))
            {
                return plan.LastOutcome;
            }
            // Authorization is checked only after a new slot is known to be due, so an
            // unauthorized tick with nothing due still reports the last outcome.
            if (!authorized)
            {
                return ScheduledOutcome.PendingAuthorization;
            }
            // When the store refuses the claim, the job is not started and the tick reports
            // Pending.
            if (!store.Claim(plan, slot))
            {
                return ScheduledOutcome.Pending;
            }
            try
            {
                var result = await run(plan, slot, cancellation).ConfigureAwait(false);
                store.Complete(rfc, plan.Revision, slot, result.Outcome, result.JobId);
                return result.Outcome;
            }
            catch (OperationCanceledException)
            {
                // Cancellation still completes the claimed slot as Review before rethrowing, so
                // the slot does not stay claimed without an outcome.
                store.Complete(rfc, plan.Revision, slot,
                    ScheduledOutcome.Review, null);
                throw;
            }
            catch
            {
                store.Complete(rfc, plan.Revision, slot,
                    ScheduledOutcome.Review, null);
                return ScheduledOutcome.Review;
            }
        }
        finally
        {
            // Released in finally so that a throw, including a rethrown cancellation, cannot leave
            // IsBusy stuck at true.
            gate.Release();
        }
    }
}
