/*
 * Rate-limits queries to a remote tax service, both overall and per tax identifier, using a
 * sliding one-minute window of admitted requests. The window is kept in a JSON file and guarded by
 * an exclusive lock file, so every gate using the same folder draws on one budget.
 * SatPollingPolicy supplies the backoff intervals and a SHA-256 hash, so the file stores hashes
 * rather than identifiers. SatPollingGate.TryAcquire admits or defers each query, and EndSlice
 * adds a short pause for one identifier. ObserveRemote records server-requested waits and leaves a
 * review marker if they cannot be saved. SatPollingContext ties a gate to the current async flow,
 * so Observe can pass HTTP Retry-After waits back to it.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal static class SatPollingPolicy
{
    internal const int NormalCapSeconds = 180;
    internal const int GlobalPerMinute = 20;
    internal const int RfcPerMinute = 8;
    internal const int ChecksPerCycle = 2;

    /// <summary>
    /// Grows the interval with the check count: 1 gives 30, 2 gives 60 and 3 gives 120 seconds, and
    /// any other count, including zero, gives cap. Each step is also clamped to cap, so with cap 45
    /// a second check waits 45.
    /// </summary>
    internal static int NormalSeconds(int checks, int cap = NormalCapSeconds)
    {
        return checks switch
        {
            1 => Math.Min(30, cap),
            2 => Math.Min(60, cap),
            3 => Math.Min(120, cap),
            _ => cap
        };
    }

    /// <summary>
    /// Clamps checks to 1..3 and multiplies by 300, so 0 gives 300, 2 gives 600 and 7 gives 900.
    /// </summary>
    internal static int ErrorSeconds(int checks)
    {
        return Math.Min(900, 300 * Math.Max(1, Math.Min(3, checks)));
    }

    /// <summary>
    /// Drops nulls, sorts the rest and returns the latest value within 3 seconds of the earliest.
    /// For example, 10:00:00, 10:00:02 and 10:00:05 give 10:00:02. Returns null when no value is
    /// present.
    /// </summary>
    internal static DateTimeOffset? Coalesce(IEnumerable<DateTimeOffset?> values)
    {
        var dates = values.Where(d => d.HasValue).Select(d => d!.Value).Order().ToArray();
        return dates.Length == 0
            ? null
            : dates.Where(d => d - dates[0] <= TimeSpan.FromSeconds(3)).Max();
    }

    /// <summary>
    /// Gives 64 uppercase hex characters, which is the exact shape Load accepts for RfcHash.
    /// </summary>
    internal static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    }
}

internal sealed partial class SatPollingGate
{
    private readonly string root;
    private readonly bool persist;
    private readonly object sync = new();
    /// <summary>
    /// Local earliest-next-admission time per identifier. Expired entries are purged in TryAcquire,
    /// and the dictionary may hold at most 128 active entries.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> rfcDeferred = [];
    /// <summary>
    /// Admission order per query key, taken from sequence, so Order returns 0 for a query that was
    /// never admitted.
    /// </summary>
    private readonly Dictionary<string, long> visited = [];
    private long sequence;
    private DateTimeOffset? remote;
    /// <summary>
    /// Set only when the global quota decided the wait, and never cleared afterwards.
    /// </summary>
    private DateTimeOffset? global;
    /// <summary>
    /// Once set, NotBefore throws for every identifier.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Holds the state when persist is false, standing in for the file.
    /// </summary>
    private State? memory;

    public SatPollingGate(string root, bool persist = true)
    {
        this.root = root;
        this.persist = persist;
    }

    private string StatePath =>
        SubmissionStoragePath.Check(Path.Combine(root, "Polling-V77.json"));

    internal DateTimeOffset? RemoteNotBefore
    {
        get
        {
            lock (sync)
            {
                return remote;
            }
        }
    }

    internal long Order(string query)
    {
        lock (sync)
        {
            return visited.GetValueOrDefault(query);
        }
    }

    /// <summary>
    /// Returns the latest of the remote, global and per-identifier waits. A missing identifier
    /// yields default(DateTimeOffset) rather than null, which is why default values are filtered
    /// out. Returns null when no wait is set.
    /// </summary>
    internal DateTimeOffset? NotBefore(string rfc)
    {
        lock (sync)
        {
            if (failed)
                throw new InvalidDataException("No se conservó la indicación de espera; revisa el estado local de consultas.");
            return new DateTimeOffset?[] { remote, global, rfcDeferred.GetValueOrDefault(rfc) }
                .Where(d => d.HasValue && d.Value != default).Max();
        }
    }

    /// <summary>
    /// Throws instead of resetting when the file is over 64 KiB, has the wrong version, holds more
    /// than GlobalPerMinute tickets, or has a null ticket, a default time or a malformed hash. This
    /// keeps a damaged budget from being replaced by an empty one.
    /// </summary>
    private State Load()
    {
        if (!persist)
            return memory ?? new State(1, null, []);
        if (!File.Exists(StatePath))
            return new State(1, null, []);
        using var stream = new FileStream(StatePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length > 65_536)
            throw new InvalidDataException("Presupuesto de consultas excesivo.");
        var state = JsonSerializer.Deserialize<State>(stream);
        return state is null || state.Version != 1 || state.Tickets is null || state.Tickets.Length > SatPollingPolicy.GlobalPerMinute ||
               state.Tickets.Any(t => t is null || t.At == default || t.RfcHash.Length != 64 ||
                                      t.RfcHash.Any(c => !char.IsAsciiHexDigit(c)))
            ? throw new InvalidDataException("Presupuesto de consultas incompatible; no se reinició.")
            : state;
    }

    /// <summary>
    /// Writes a uniquely named temp file, flushes it to disk, then moves it over the state file.
    /// created stays true only if the move did not happen, so a failed write deletes its temp file.
    /// </summary>
    private void Save(State state)
    {
        if (!persist)
        {
            memory = state;
            return;
        }
        var temp = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var created = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                JsonSerializer.Serialize(stream, state);
                stream.Flush(true);
            }
            File.Move(temp, StatePath, true);
            created = false;
        }
        finally
        {
            if (created)
                File.Delete(temp);
        }
    }


    /// <summary>
    /// A second holder of the lock file makes this throw IOException, which TryAcquire turns into a
    /// two-second deferral.
    /// </summary>
    private IDisposable Lease()
    {
        return persist
            ? new FileStream(SubmissionStoragePath.Check(StatePath + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
            : new MemoryLease();
    }

    private sealed class MemoryLease : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Refuses to run while the review marker exists. It only raises remote to the persisted value
    /// and never lowers it.
    /// </summary>
    internal void Refresh()
    {
        lock (sync)
        {
            if (persist && File.Exists(StatePath + ".review"))
                throw new InvalidDataException("La indicación remota requiere revisar el estado local antes de volver a consultar.");
            if (Load().RemoteNotBefore is { } shared)
                remote = new DateTimeOffset?[] { remote, shared }.Max();
        }
    }

    internal bool TryAcquire(string rfc, string query, DateTimeOffset now,
        out DateTimeOffset next)
    {
        lock (sync)
        {
            // Purges expired waits first, so the 128 limit counts only active ones.
            foreach (var key in rfcDeferred.Where(p => p.Value <= now).Select(p => p.Key).ToArray())
                rfcDeferred.Remove(key);
            if (!rfcDeferred.ContainsKey(rfc) && rfcDeferred.Count >= 128)
                throw new InvalidOperationException("Demasiadas esperas locales activas; conserva el lote y revisa el seguimiento.");
            // Re-enters the same monitor, which is reentrant, and throws if an earlier save of a
            // remote wait failed.
            next = NotBefore(rfc) ?? now;
            if (next > now)
            {
                SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.Admission, SatParameterDiagnostics.Reason.AdmissionHeld,
                    query, rfc, next, null, null, null, null);
                return false;
            }
            IDisposable lease;
            try
            {
                lease = Lease();
            }
            catch (IOException)
            {
                // A busy lock defers only this identifier, by two seconds.
                next = now.AddSeconds(2);
                rfcDeferred[rfc] = next;
                SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.Admission, SatParameterDiagnostics.Reason.BudgetLockBusy,
                    query, rfc, next, null, null, null, null);
                return false;
            }
            using (lease)
            {
                // Checked again under the lease, because the marker may have appeared since the
                // earlier check.
                if (persist && File.Exists(StatePath + ".review"))
                    throw new InvalidDataException("La indicación remota requiere revisión local.");
                var state = Load();
                // The persisted value replaces the in-memory one, so under the lease the file
                // decides the remote wait.
                remote = state.RemoteNotBefore;
                // Sorted oldest first, so live[0] is the ticket whose expiry frees the next slot.
                // For example, 20 live tickets with the oldest at 10:00:15 give next = 10:01:15.
                var live = state.Tickets.Where(t => t.At > now.AddMinutes(-1)).OrderBy(t => t.At).ToArray();
                // Compared by hash, because the file holds only hashes.
                var local = live.Where(t => t.RfcHash == SatPollingPolicy.Hash(rfc)).ToArray();
                next = now;
                if (remote is { } shared && shared > next)
                    next = shared;
                if (live.Length >= SatPollingPolicy.GlobalPerMinute)
                    next = Max(next, live[0].At.AddMinutes(1));
                if (local.Length >= SatPollingPolicy.RfcPerMinute)
                    next = Max(next, local[0].At.AddMinutes(1));
                if (next > now)
                {
                    if (live.Length >= SatPollingPolicy.GlobalPerMinute)
                        global = next;
                    rfcDeferred[rfc] = next;
                    // Reports the server wait if remote produced next. Otherwise it reports the
                    // global quota if that limit produced next, and the identifier quota in all
                    // remaining cases.
                    SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.Admission,
                        remote == next ? SatParameterDiagnostics.Reason.ServerRetryAfter :
                        live.Length >= SatPollingPolicy.GlobalPerMinute &&
                        live[0].At.AddMinutes(1) == next ? SatParameterDiagnostics.Reason.GlobalQuota :
                        SatParameterDiagnostics.Reason.RfcQuota, query, rfc, next, null, remote,
                        null, null);
                    return false;
                }
                // The budget is written only on admission. This drops expired tickets and keeps
                // the remote wait.
                Save(new State(1, remote, live.Append(new Ticket(now, SatPollingPolicy.Hash(rfc))).ToArray()));
                // Clears only when a new key would push the count past 2048. A key that is already
                // present just gets a fresh sequence number.
                if (visited.Count >= 2048 && !visited.ContainsKey(query))
                    visited.Clear();
                visited[query] = ++sequence;
                SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.Admission, SatParameterDiagnostics.Reason.AdmissionAllowed,
                    query, rfc, next, null, null, null, null);
                return true;
            }
        }
    }

    /// <summary>
    /// Replaces any wait held for this identifier with now plus 15 seconds, even if the old wait
    /// was later.
    /// </summary>
    internal void EndSlice(string rfc, DateTimeOffset now)
    {
        lock (sync)
        {
            rfcDeferred[rfc] = now.AddSeconds(15);
        }
        SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.Schedule, SatParameterDiagnostics.Reason.TurnPause,
            null, rfc, now.AddSeconds(15), null, null, null, null);
    }

    internal void ObserveRemote(DateTimeOffset due)
    {
        lock (sync)
        {
            // Raised in memory first, so the wait still holds if persisting fails below.
            remote = Max(remote ?? due, due);
            try
            {
                using var _ = Lease();
                var state = Load();
                // Merges with the persisted value, so the saved wait never moves earlier.
                remote = Max(state.RemoteNotBefore ?? remote.Value, remote.Value);
                Save(state with { RemoteNotBefore = remote });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                          JsonException)
            {
                // Creates an empty review marker that stops Refresh and TryAcquire until it is
                // removed. Failures while creating the marker are ignored.
                failed = true;
                try
                {
                    using var stream = new FileStream(StatePath + ".review",
                        FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    stream.Flush(true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b)
    {
        return a > b ? a : b;
    }

    private sealed record Ticket(DateTimeOffset At, string RfcHash);

    /// <summary>
    /// Version must be 1 for Load to accept it.
    /// </summary>
    private sealed record State(int Version, DateTimeOffset? RemoteNotBefore, Ticket[] Tickets);
}

internal static class SatPollingContext
{
    /// <summary>
    /// AsyncLocal, so each async flow sees the gate set by Enter in that flow or in the code that
    /// started it.
    /// </summary>
    private static readonly AsyncLocal<SatPollingGate?> current = new();
    /// <summary>
    /// False when there is no gate or its remote wait has passed.
    /// </summary>
    internal static bool Paused => current.Value?.RemoteNotBefore is { } d && d > DateTimeOffset.UtcNow;

    internal static ExperimentalExchangeResult<T> Deferred<T>() where T : class
    {
        return new ExperimentalExchangeResult<T>(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null,
            "ESPERA_REMOTA");
    }

    /// <summary>
    /// Disposing restores the previous gate, so nested scopes unwind correctly when disposed in
    /// reverse order.
    /// </summary>
    internal static IDisposable Enter(SatPollingGate gate)
    {
        var previous = current.Value;
        current.Value = gate;
        return new Scope(() => current.Value = previous);
    }

    internal static DateTimeOffset? Observe(HttpResponseMessage response, DateTimeOffset now)
    {
        // A positive Retry-After delta overrides the date, and the upper bound prevents overflow
        // when adding it to now.
        DateTimeOffset? due = response.Headers.RetryAfter?.Date;
        if (response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero &&
            delta < DateTimeOffset.MaxValue - now)
            due = now + delta;
        if (due <= now)
            due = null;
        // The reason is chosen before the fallback below, so an invented five-minute wait is
        // reported as a local fallback and not as a server value.
        var retryReason = due is null
            ? SatParameterDiagnostics.Reason.LocalHttpFallback
            : SatParameterDiagnostics.Reason.ServerRetryAfter;
        // A 429 or 503 without a usable header waits five minutes, so at 10:00 it yields 10:05.
        // Other statuses without a header return null.
        if (due is null && (int)response.StatusCode is 429 or 503)
            due = now.AddMinutes(5);
        if (due is { } retryAt)
            current.Value?.ObserveRemote(retryAt);
        if (due is { } wait)
            SatParameterDiagnostics.Wait(SatParameterDiagnostics.Kind.HttpHold, retryReason, null, null,
                wait, null, null, null, null);
        return due;
    }

    private sealed class Scope(Action done) : IDisposable
    {
        public void Dispose()
        {
            done();
        }
    }
}
