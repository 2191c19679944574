/*
 * Runs a SAT workflow cycle over and over until the result leaves the Waiting state or a cycle
 * limit is reached, and between cycles waits until the result's next-check time. The first
 * constructor binds each cycle to a workflow and transport and uses the system clock and
 * Task.Delay. The second constructor takes the cycle, the clock and the delay as delegates. Each
 * result is passed to the optional progress callback before the stop decision, and a per-instance
 * flag allows only one RunAsync at a time.
 */
namespace ControlCfdiFiscal.Services;

internal sealed record GeneralSatFollowUpResult(
    GeneralSatWorkflowResult Last,
    int Cycles,
    GeneralSatFollowUpStop Stop)
{
    public override string ToString() =>
        "Seguimiento SAT finalizado (identificadores omitidos)";
}

internal sealed class GeneralSatFollowUp
{
    private readonly Func<CancellationToken, Task<GeneralSatWorkflowResult>> cycle;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    /// <summary>
    /// Holds 1 while RunAsync is running and 0 otherwise; it is only changed through Interlocked
    /// and Volatile.
    /// </summary>
    private int active;

    internal GeneralSatFollowUp(
        GeneralSatWorkflow workflow,
        GeneralSatAuthenticatedTransport transport,
        bool consentToUnencryptedArchives)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(transport);
        cycle = token => workflow.RunCycleAsync(
            transport,
            consentToUnencryptedArchives,
            token);
        utcNow = () => DateTimeOffset.UtcNow;
        delay = Task.Delay;
    }

    internal GeneralSatFollowUp(
        Func<CancellationToken, Task<GeneralSatWorkflowResult>> cycle,
        Func<DateTimeOffset> utcNow,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
        this.utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
    }

    internal async Task<GeneralSatFollowUpResult> RunAsync(
        int maxCycles,
        Action<GeneralSatWorkflowResult>? progress = null,
        CancellationToken cancellation = default)
    {
        if (maxCycles is < 1 or > 1000)
            throw new ArgumentOutOfRangeException(nameof(maxCycles));
        cancellation.ThrowIfCancellationRequested();
        // Atomically sets the flag from 0 to 1, so a second concurrent call sees 1 and throws. The
        // earlier argument and cancellation checks run before this, so their exceptions never
        // leave the flag set.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
            throw new InvalidOperationException(
                "El seguimiento de este trabajo ya está en curso.");

        try
        {
            for (var cycles = 1; cycles <= maxCycles; ++cycles)
            {
                cancellation.ThrowIfCancellationRequested();
                var result = await cycle(cancellation).ConfigureAwait(false);
                ArgumentNullException.ThrowIfNull(result);
                progress?.Invoke(result);
                // Any state other than Waiting ends the run, even on the first cycle.
                if (result.State != GeneralSatWorkflowState.Waiting)
                    return new GeneralSatFollowUpResult(
                        result,
                        cycles,
                        GeneralSatFollowUpStop.StateReached);
                // A Waiting result without a next-check time throws here, even on the last allowed
                // cycle, because this check comes before the limit check.
                var due = result.NextCheckUtc
                    ?? throw new InvalidOperationException(
                        "El seguimiento no tiene fecha de próxima consulta.");
                // Returns before any waiting, so nothing is delayed after the final cycle; with
                // maxCycles 1, a Waiting result returns CycleLimit at once.
                if (cycles == maxCycles)
                    return new GeneralSatFollowUpResult(
                        result,
                        cycles,
                        GeneralSatFollowUpStop.CycleLimit);
                // This one-second pause always happens, even when the due time has already passed.
                await delay(TimeSpan.FromSeconds(1), cancellation)
                    .ConfigureAwait(false);
                // Sleeps in slices of at most 30 seconds and reads the clock again after each one;
                // a due time 75 seconds away gives waits of 30, 30 and 15 seconds, then the loop
                // ends.
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var remaining = due - utcNow();
                    if (remaining <= TimeSpan.Zero)
                        break;
                    await delay(
                            remaining > TimeSpan.FromSeconds(30)
                                ? TimeSpan.FromSeconds(30)
                                : remaining,
                            cancellation)
                        .ConfigureAwait(false);
                }
            }

            throw new InvalidOperationException(
                "Límite de seguimiento incompatible.");
        }
        finally
        {
            // Runs on return, on exceptions and on cancellation alike, so a later call can start.
            Volatile.Write(ref active, 0);
        }
    }

    public override string ToString() =>
        "Seguimiento SAT mientras la aplicación está abierta (datos omitidos)";
}
