/*
 * Decides when a query may next be polled after an explicit resume. It takes the latest of three
 * times: the SAT-reported due time, a local back-off from the last completed check, and a per-RFC
 * hold from SatPollingGate. Each decision and its reason go to SatParameterDiagnostics.
 * SatExplicitResumeContext exposes a schedule through AsyncLocal and enters its gate into
 * SatPollingContext.
 */
namespace ControlCfdiFiscal.Services;

internal sealed class SatExplicitResumeSchedule
{
    internal const int MinimumSeconds = 30, MaximumSeconds = 120;
    internal SatPollingGate Budget { get; }
    private readonly object sync = new();
    /// <summary>
    /// Stores the check count first seen for each query, so back-off counts only checks made after
    /// this schedule first saw it.
    /// </summary>
    private readonly Dictionary<string, int> baseline = new(StringComparer.Ordinal);
    internal SatExplicitResumeSchedule(string root, SatPollingGate? budget = null)
    {
        Budget = budget ?? new(root, true);
        Budget.Refresh();
    }
    internal DateTimeOffset? NextDue(string query, string rfc, int historicalChecks,
        DateTimeOffset? lastCompleted, DateTimeOffset? remoteDue)
    {
        if (historicalChecks < 0) throw new ArgumentOutOfRangeException(nameof(historicalChecks));
        Budget.Refresh();
        DateTimeOffset? local = remoteDue;
        SatParameterDiagnostics.Reason reason = SatParameterDiagnostics.Reason.StoredHoldOriginUnknown;
        int observed;
        lock (sync)
        {
            // If the first call passes 5, observed is 1 and the wait is 30s. Later calls passing 7
            // give 60s, and 8 or more give 120s.
            if (!baseline.TryGetValue(query, out int origin)) baseline[query] = origin = historicalChecks;
            observed = Math.Max(1, historicalChecks - origin);
        }
        if (lastCompleted is { } finished)
        {
            int seconds = observed switch { 1 => MinimumSeconds, 2 => 60, _ => MaximumSeconds };
            // Clamps to MaxValue instead of overflowing when finished is within the wait of the
            // end of the range.
            DateTimeOffset wanted = finished > DateTimeOffset.MaxValue.AddSeconds(-seconds)
                ? DateTimeOffset.MaxValue : finished.AddSeconds(seconds);
            // The local back-off replaces remoteDue only when it is later.
            if (!local.HasValue || wanted > local.Value)
            {
                local = wanted;
                reason = SatParameterDiagnostics.Reason.ExplicitResume;
            }
        }
        DateTimeOffset? shared = Budget.NotBefore(rfc);
        // The shared hold wins when it is later or when there is no local time. A hold equal to
        // default(DateTimeOffset) leaves local unchanged.
        if ((shared.HasValue && local.HasValue && shared.Value > local.Value) || !local.HasValue)
            local = shared == default(DateTimeOffset) ? local : shared;
        // Also tagged as a shared hold when it exactly ties the local time.
        if (shared.HasValue && local == shared) reason = SatParameterDiagnostics.Reason.SharedBudgetHold;
        SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.Schedule, reason, query, rfc,
            local, lastCompleted, remoteDue, shared, historicalChecks);
        return local;
    }
    internal bool TryAcquire(string rfc, string query, DateTimeOffset now, out DateTimeOffset next) =>
        Budget.TryAcquire(rfc, query, now, out next);
}

internal static class SatExplicitResumeContext
{
    private static readonly AsyncLocal<SatExplicitResumeSchedule?> current = new();
    internal static SatExplicitResumeSchedule? Current => current.Value;
    /// <summary>
    /// A null schedule clears both contexts for the scope. Disposing releases the polling context
    /// first, then restores the previous schedule, so nested scopes should be disposed in reverse
    /// order.
    /// </summary>
    internal static IDisposable Enter(SatExplicitResumeSchedule? schedule)
    {
        SatExplicitResumeSchedule? previous = current.Value;
        current.Value = schedule;
        IDisposable remote = SatPollingContext.Enter(schedule?.Budget);
        return new Scope(() => { remote.Dispose(); current.Value = previous; });
    }
    private sealed class Scope(Action done) : IDisposable { public void Dispose() => done(); }
}
