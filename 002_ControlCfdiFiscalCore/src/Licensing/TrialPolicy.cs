/*
 * Runs a seven-day trial that admits at most five distinct taxpayer RFCs. Activate creates the
 * first state. Check, BeginTaxpayerWork and BeginTaxpayerBatch build their result with record
 * with-expressions and return a decision carrying a new state, which the caller must persist and
 * pass back on the next call. Check validates the state first, and an accepted call moves the last
 * observed time forward so a clock set back later can be detected.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ControlCfdiFiscal.Core.Licensing;

public static class TrialPolicy
{
    public const int DurationDays = 7;
    public const int TaxpayerLimit = 5;
    public static readonly TimeSpan Duration = TimeSpan.FromDays(DurationDays);
    /// <summary>
    /// Small backward clock steps within this margin are tolerated rather than treated as rollback.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    public static TrialState Activate(DateTimeOffset nowUtc) => new(
        1,
        nowUtc.ToUniversalTime(),
        nowUtc.ToUniversalTime(),
        ImmutableArray<string>.Empty);

    public static TrialDecision Check(TrialState state, DateTimeOffset nowUtc)
    {
        ValidateState(state);
        var now = nowUtc.ToUniversalTime();
        // Example: last observed 12:00, a now of 11:56 passes, but 11:54 is ClockRollback and the
        // state comes back unchanged.
        if (now < state.LastObservedUtc - ClockTolerance)
            return new(TrialResult.ClockRollback, state);

        // Max keeps LastObservedUtc from moving backwards when the clock dips within tolerance.
        // Example: activated day 0 at 10:00, expiry begins exactly at day 7 at 10:00.
        if (now >= state.ActivatedUtc.Add(Duration))
            return new(TrialResult.Expired, state with { LastObservedUtc = Max(state.LastObservedUtc, now) });

        return new(TrialResult.Allowed, state with { LastObservedUtc = Max(state.LastObservedUtc, now) });
    }

    public static TrialDecision BeginTaxpayerWork(TrialState state, string taxpayerRfc, DateTimeOffset nowUtc)
    {
        var rfc = NormalizeRfc(taxpayerRfc);
        var decision = Check(state, nowUtc);
        // An RFC already on the list is allowed again without using another slot.
        if (decision.Result != TrialResult.Allowed || decision.State.UsedTaxpayerRfcs.Contains(rfc, StringComparer.Ordinal))
            return decision;

        if (decision.State.UsedTaxpayerRfcs.Length >= TaxpayerLimit)
            return decision with { Result = TrialResult.TaxpayerLimitReached };

        return decision with
        {
            State = decision.State with
            {
                UsedTaxpayerRfcs = ImmutableCollectionsMarshal.AsImmutableArray(
                    (string[])[.. decision.State.UsedTaxpayerRfcs, rfc])
            }
        };
    }

    /// <summary>
    /// Records the whole batch or none of it, so a batch that would overflow the limit consumes no
    /// slots.
    /// </summary>
    public static TrialDecision BeginTaxpayerBatch(TrialState state, IEnumerable<string> confirmedRfcs, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(confirmedRfcs);
        // Duplicates are removed after normalization, and the one-to-ten count is checked before
        // the state is examined.
        var requested = confirmedRfcs.Select(NormalizeRfc).Distinct(StringComparer.Ordinal).ToArray();
        if (requested.Length is < 1 or > 10)
            throw new ArgumentException("A batch needs one to ten valid taxpayers.", nameof(confirmedRfcs));

        var decision = Check(state, nowUtc);
        if (decision.Result != TrialResult.Allowed)
            return decision;

        var savings = requested.Except(decision.State.UsedTaxpayerRfcs, StringComparer.Ordinal).ToArray();
        // Example: four RFCs used and a batch of three with one already used gives two new ones,
        // and six exceeds five, so the result is TaxpayerLimitReached.
        if (decision.State.UsedTaxpayerRfcs.Length + savings.Length > TaxpayerLimit)
            return decision with { Result = TrialResult.TaxpayerLimitReached };

        return decision with
        {
            State = decision.State with
            {
                UsedTaxpayerRfcs = ImmutableCollectionsMarshal.AsImmutableArray(
                    (string[])[.. decision.State.UsedTaxpayerRfcs, .. savings])
            }
        };
    }

    public static string NormalizeRfc(string rfc)
    {
        var normalized = rfc?.Trim().ToUpperInvariant();
        SatDownloadQuery.ValidateRfc(normalized);
        return normalized!;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;

    private static void ValidateState(TrialState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Saved RFCs must be unique and already in normalized form.
        if (state.Version != 1
            || state.UsedTaxpayerRfcs.IsDefault
            || state.LastObservedUtc < state.ActivatedUtc
            || state.UsedTaxpayerRfcs.Length > TaxpayerLimit
            || state.UsedTaxpayerRfcs.Distinct(StringComparer.Ordinal).Count() != state.UsedTaxpayerRfcs.Length
            || state.UsedTaxpayerRfcs.Any(rfc => NormalizeRfc(rfc) != rfc))
        {
            throw new ArgumentException("Invalid trial state.", nameof(state));
        }
    }
}
