/*
 * Replaces the metadata-only queries of a saved SAT job with contiguous time fragments when their
 * request, verification or package progress calls for renewal or a smaller range. Apply loads the
 * job's primary queries and restores or builds a per-job SatFragmentState in the active runtime
 * store. For each effective query it picks a need, then splits the matching segment in the shared
 * SatFragmentLedger into two or four parts through UpdateBase. Replace then rebuilds the
 * fragments, superseded hashes and base map from the ledger record. Read, IsSuperseded and
 * EffectiveCriteria expose that state to callers without changing it.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

// Si una solicitud rebota (5002/5003/5005/5006 o una respuesta sin
// trackingId) `SatFragmentPlanner` sustituye la consulta base por tramos
// contiguos, separados un segundo y con el mismo RFC, dirección, contenido y
// estado. La decisión se calcula sobre el avance ya guardado del trabajo
// activo y usa como máximo seis divisiones por consulta base en cada arranque.
internal static class SatFragmentPlanner
{
    /// <summary>
    /// Compared with the per-base count in state.Splits, which is raised only when a split actually
    /// changes the fragment set; at six, later needs for that base are skipped.
    /// </summary>
    internal const int MaxSplitsPerBasePerRun = 6;
    /// <summary>
    /// Serializes ApplyLocked within the process, so the ledger read-modify-write and the runtime
    /// Put for one job cannot interleave.
    /// </summary>
    private static readonly object Sync = new();

    internal static bool TryApply(GeneralSatJobStore store, string jobId)
    {
        // A failure of any listed kind reports false, including the InvalidDataException that
        // Replace throws when stored segments do not cover the period; other exception types
        // propagate.
        try { return Apply(store, jobId, DateTimeOffset.UtcNow); }
        catch (Exception error) when (error is IOException or InvalidDataException
            or UnauthorizedAccessException or CryptographicException or ArgumentException
            or InvalidOperationException or JsonException)
        { return false; }
    }

    /// <summary>
    /// The full path is used only as a lookup key in the runtime store; this method touches no
    /// file.
    /// </summary>
    private static string Key(GeneralSatJobStore store, string jobId)
        => Path.GetFullPath(Path.Combine(store.Root, "Fix5002", jobId));

    internal static SatFragmentState? Read(GeneralSatJobStore store, string jobId)
    {
        var runtime = store.Active;
        if (runtime is null) return null;
        string key = Key(store, jobId);
        // Gives null when there is no active runtime or the entry under the key is not a
        // SatFragmentState.
        return runtime.Is<SatFragmentState>(key) ? runtime.Get<SatFragmentState>(key) : null;
    }

    internal static bool IsSuperseded(
        GeneralSatJobStore store, string jobId, SatDownloadQuery query)
        => Read(store, jobId)?.Superseded.Contains(query.CriteriaHash) == true;

    internal static IReadOnlyList<string> EffectiveCriteria(
        GeneralSatJobStore store, string jobId, GeneralSatSavedJob primary)
    {
        // With no state, every primary hash in its original order; otherwise the non-superseded
        // primary hashes, then the fragment hashes, deduplicated ordinally.
        var state = Read(store, jobId);
        if (state is null)
            return primary.Queries.Select(q => q.CriteriaHash).ToArray();
        return primary.Queries
            .Where(q => !state.Superseded.Contains(q.CriteriaHash))
            .Select(q => q.CriteriaHash)
            .Concat(state.Fragments.Select(q => q.CriteriaHash))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    internal static bool Apply(GeneralSatJobStore store, string jobId, DateTimeOffset nowUtc)
    {
        var runtime = store.Active;
        if (runtime is null) return false;
        var primary = store.OpenPrimary(jobId, validateComplementary: false);
        // Only jobs whose every query is Metadata content with no Folio are eligible; a job with
        // no queries is also refused.
        if (primary.Queries.Count == 0
            || primary.Queries.Any(q => q.Content != SatDownloadContent.Metadata
                || q.Folio is not null))
            return false;
        lock (Sync) return ApplyLocked();
        bool ApplyLocked()
        {
            var ledger = new SatFragmentLedger(store.SharedRoot);
            bool changed = false;
            var state = Read(store, jobId);
            // The first Apply for this job in the active runtime rebuilds state from the ledger,
            // adopting any base whose record is already split, so earlier splits are not lost.
            if (state is null)
            {
                state = SatFragmentState.Empty;
                foreach (var original in primary.Queries)
                {
                    var existing = ledger.LoadBase(original);
                    if (existing is not null && !IsWhole(existing, original))
                    { state = Replace(state, original, existing); changed = true; }
                }
                runtime.Put(Key(store, jobId), state, replace: true);
            }
            // Built once, so fragments created during this loop are not evaluated until the next
            // Apply.
            var effective = primary.Queries
                .Where(q => !state.Superseded.Contains(q.CriteriaHash))
                .Concat(state.Fragments)
                .ToArray();
            var submission = new GeneralSatSubmissionCoordinator(store, jobId);
            var verification = new GeneralSatVerificationCoordinator(store, jobId);
            var packages = new GeneralSatPackageCoordinator(store, jobId);
            // Only the first request and check record per criteria hash is kept, while every
            // package record is kept.
            var requests = submission.ReadProgress().GroupBy(r => r.CriteriaHash, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var checks = verification.ReadProgress().GroupBy(r => r.CriteriaHash, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var filesByHash = packages.ReadProgress().GroupBy(r => r.CriteriaHash, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            var accepted = new AcceptedSatRequestStore(store.SharedRoot);
            foreach (var query in effective)
            {
                requests.TryGetValue(query.CriteriaHash, out var request);
                checks.TryGetValue(query.CriteriaHash, out var check);
                filesByHash.TryGetValue(query.CriteriaHash, out var files);
                var need = Evaluate(query, request, check, files ?? [], ledger, accepted);
                if (need == Need.None) continue;
                // A fragment maps to its base through BaseOf; a primary query is its own base, and
                // Single throws InvalidOperationException, which TryApply catches, if that hash is
                // missing from the primary queries.
                string? baseHash = state.BaseOf.TryGetValue(query.CriteriaHash, out var b) ? b : null;
                var baseQuery = baseHash is null ? query
                    : primary.Queries.Single(q => q.CriteriaHash == baseHash);
                int used = state.Splits.TryGetValue(baseQuery.CriteriaHash, out var u) ? u : 0;
                if (used >= MaxSplitsPerBasePerRun) continue;
                // A 5003 code (Smaller) splits into four parts; a renewal splits into two.
                int parts = need == Need.Smaller ? 4 : 2;
                // The callback starts from the stored segments, or one segment spanning the base,
                // and finds the segment exactly matching this query's interval; with no match, no
                // possible split or too many segments it returns the previous record unchanged.
                var current = ledger.UpdateBase(baseQuery, previous =>
                {
                    string key = SatFragmentLedger.BaseKey(baseQuery);
                    var segments = previous?.Segments.ToList()
                        ?? [new SatFragmentLedger.Segment(baseQuery.Interval.Start, baseQuery.Interval.End)];
                    int at = segments.FindIndex(segment => segment.Start == query.Interval.Start
                        && segment.End == query.Interval.End);
                    int counter = previous?.Counter ?? 0;
                    if (at < 0) return previous ?? new SatFragmentLedger.BaseRecord(
                        1, key,
                        segments.ToArray(), counter, nowUtc);
                    // Counter is the salt, so each later split of a base shifts its boundaries by
                    // a different amount.
                    var split = Split(query.Interval, parts, counter);
                    // segments.Count - 1 + split.Count is the segment total after the matched one
                    // is replaced.
                    if (split is null || segments.Count - 1 + split.Count > SatFragmentLedger.MaxSegments)
                        return previous ?? new SatFragmentLedger.BaseRecord(
                            1, key,
                            segments.ToArray(), counter, nowUtc);
                    segments.RemoveAt(at);
                    segments.InsertRange(at, split.Select(s => new SatFragmentLedger.Segment(
                        s.Start, s.End)));
                    return new SatFragmentLedger.BaseRecord(
                        1, key,
                        segments.ToArray(), counter + 1, nowUtc);
                });
                // The ledger still holds one whole segment, so no split took place and nothing is
                // replaced.
                if (IsWhole(current, baseQuery)) continue;
                string[] before = state.Fragments.Select(q => q.CriteriaHash).ToArray();
                int supersededCountBefore = state.Superseded.Count;
                state = Replace(state, baseQuery, current);
                // When Replace leaves both the superseded count and the fragment hashes as they
                // were, the split is not charged against the base's limit.
                if (supersededCountBefore == state.Superseded.Count
                    && before.SequenceEqual(state.Fragments.Select(q => q.CriteriaHash), StringComparer.Ordinal))
                    continue;
                state = state with { Splits = state.Splits.SetItem(baseQuery.CriteriaHash, used + 1) };
                changed = true;
            }
            // Saved even when nothing changed, so a freshly built state is still stored.
            runtime.Put(Key(store, jobId), state, replace: true);
            return changed;
        }
    }

    /// <summary>
    /// Renew splits a range in two; Smaller splits it in four.
    /// </summary>
    private enum Need { None, Renew, Smaller }

    private static Need Evaluate(
        SatDownloadQuery query, GeneralSatRequestProgress? request,
        GeneralSatTrackingProgress? check, IReadOnlyList<GeneralSatPackageProgress> files,
        SatFragmentLedger ledger, AcceptedSatRequestStore accepted)
    {
        if (request is null) return Need.None;
        return request.State switch
        {
            GeneralSatRequestState.InProgress or GeneralSatRequestState.Rejected305
                or GeneralSatRequestState.Damaged => Need.None,
            GeneralSatRequestState.Unconfirmed => Need.Renew,
            GeneralSatRequestState.ResponseWithoutTracking => request.ResponseCode switch
            { "5003" => Need.Smaller, "5002" or "5005" or "5006" => Need.Renew, _ => Need.None },
            GeneralSatRequestState.NotAttempted => ledger.Sends(query) >= 2 ? Need.Renew
                : IsRetryArmed() ? Need.Renew : Need.None,
            GeneralSatRequestState.AwaitingVerification => check is null ? Need.None
                : check.RequestCode == "5003" && check.State is GeneralSatTrackingState.Rejected
                    or GeneralSatTrackingState.Damaged or GeneralSatTrackingState.NeedsReview
                    ? Need.Smaller
                : check.State is GeneralSatTrackingState.Expired or GeneralSatTrackingState.Error
                    || check.State == GeneralSatTrackingState.Rejected && !SatBatchPresentation.NoFiles(check)
                    || check.State == GeneralSatTrackingState.NeedsReview && check.Code is not null
                    ? Need.Renew
                : check.State == GeneralSatTrackingState.PackagesAvailable
                    && files.Any(p => p.State == GeneralSatPackageState.Unconfirmed) ? Need.Renew
                : Need.None,
            _ => Need.None
        };

        // Read errors in the accepted store count as not armed rather than failing the evaluation.
        bool IsRetryArmed()
        {
            try { return accepted.ReadState(query)?.RetryPhase == "Armed"; }
            catch (Exception error) when (error is IOException or InvalidDataException
                or CryptographicException) { return false; }
        }
    }

    /// <summary>
    /// Whole means exactly one segment spanning the base interval, that is, no split.
    /// </summary>
    private static bool IsWhole(SatFragmentLedger.BaseRecord record, SatDownloadQuery baseQuery)
        => record.Segments.Length == 1
            && record.Segments[0].Start == baseQuery.Interval.Start
            && record.Segments[0].End == baseQuery.Interval.End;

    private static SatFragmentState Replace(
        SatFragmentState state, SatDownloadQuery baseQuery,
        SatFragmentLedger.BaseRecord record)
    {
        // Fragments currently assigned to this base, found through BaseOf.
        var current = state.Fragments.Where(f => state.BaseOf.TryGetValue(f.CriteriaHash, out var v)
            && v == baseQuery.CriteriaHash).ToArray();
        // Each segment becomes a query that copies the base's RFC, direction, content and state
        // and changes only the interval.
        var next = record.Segments.Select(s => new SatDownloadQuery(
            baseQuery.RequesterRfc, new SatDownloadInterval(s.Start, s.End),
            baseQuery.Direction, baseQuery.Content, baseQuery.State)).ToArray();
        if (!Covers(baseQuery.Interval, next.Select(n => n.Interval).ToArray()))
            throw new InvalidDataException(
                "Los tramos guardados no cubren exactamente el periodo; se conserva la consulta original.");
        var nextHashes = next.Select(n => n.CriteriaHash).ToHashSet(StringComparer.Ordinal);
        // The base and any old fragment whose hash does not reappear become superseded.
        var superseded = state.Superseded.Add(baseQuery.CriteriaHash)
            .Union(current.Where(c => !nextHashes.Contains(c.CriteriaHash)).Select(c => c.CriteriaHash));
        // New fragments whose hashes were superseded earlier are left out, so a retired range is
        // not revived.
        var fragments = state.Fragments.Where(f => !current.Contains(f))
            .Concat(next.Where(n => !superseded.Contains(n.CriteriaHash))).ToImmutableArray();
        var baseOf = state.BaseOf.RemoveRange(current.Select(c => c.CriteriaHash))
            .SetItems(next.Select(n => KeyValuePair.Create(n.CriteriaHash, baseQuery.CriteriaHash)));
        return state with { Superseded = superseded, Fragments = fragments, BaseOf = baseOf };
    }

    // Tramos contiguos sin solape: cada tramo empieza un segundo después del
    // fin del anterior; el último termina en el fin del periodo.
    internal static IReadOnlyList<SatDownloadInterval>? Split(
        SatDownloadInterval interval, int parts, int salt)
    {
        if (parts is < 2 or > 16) throw new ArgumentOutOfRangeException(nameof(parts));
        long seconds = (long)(interval.End - interval.Start).TotalSeconds;
        // Each part must span at least 240 seconds; for two parts the interval needs 480.
        if (seconds < parts * 240L) return null; // mínimo cuatro minutos por parte
        // For a 3600-second interval in four parts, maxShift is 3600 / 16 = 225; salt 3 gives
        // shift 3, boundaries at 897, 1797 and 2697 seconds, and parts [0,897], [898,1797],
        // [1798,2697], [2698,3600].
        long maxShift = Math.Max(1, seconds / (parts * 4L));
        long shift = Math.Abs((long)salt) % maxShift;
        var result = new List<SatDownloadInterval>(parts);
        var begin = interval.Start;
        for (int i = 1; i < parts; i++)
        {
            var boundary = interval.Start.AddSeconds(seconds * i / parts - shift);
            result.Add(new SatDownloadInterval(begin, boundary));
            begin = boundary.AddSeconds(1);
        }
        result.Add(new SatDownloadInterval(begin, interval.End));
        // The result is checked with the same rules Replace uses, and null is returned if it fails
        // them.
        return Covers(interval, result) ? result : null;
    }

    internal static bool Covers(
        SatDownloadInterval whole, IReadOnlyList<SatDownloadInterval> parts)
    {
        // Parts must start at the whole's start, end at its end, each end strictly after its
        // start, and each start exactly one second after the previous end.
        if (parts.Count == 0 || parts[0].Start != whole.Start
            || parts[^1].End != whole.End) return false;
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].End <= parts[i].Start) return false;
            if (i > 0 && parts[i].Start != parts[i - 1].End.AddSeconds(1)) return false;
        }
        return true;
    }
}
