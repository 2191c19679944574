/*
 * Records the end of one batch start attempt as a single JSON line in a per-session file.
 * SatBatchJobOutcome holds each RFC's state, query counters and flags. SatBatchSessionTrace takes
 * a root folder and start time. Its Complete method then validates the outcomes, serializes them
 * with the session id and both timestamps, and writes the file.
 */
using System.Text.Json;
using System.Linq;

namespace ControlCfdiFiscal.Services
{
    /// <summary>Terminal evidence for one RFC of a visible batch Start attempt.</summary>
    internal sealed record SatBatchJobOutcome(
        string Job,
        GeneralSatBatchState? State,
        bool XmlComplete,
        int PendingQueries,
        int ReviewQueries,
        int PendingMetadataQueries,
        int ReviewMetadataQueries,
        bool PublicationVerified,
        SatBatchStopReason? Reason);

    /// <summary>Versioned anonymous evidence for one visible batch Start attempt, written once.</summary>
    internal sealed class SatBatchSessionTrace
    {
        private readonly string root;
        private readonly DateTimeOffset started;
        private bool finished;
        /// <summary>
        /// Random 32-hex-digit id that names the session file and also appears inside the record.
        /// </summary>
        private readonly string session = Guid.NewGuid().ToString("N");

        internal SatBatchSessionTrace(string root, DateTimeOffset at)
        {
            this.root = root;
            started = at;
        }

        /// <summary>
        /// Returns false if a write already succeeded or if the write hits an I/O, access or
        /// security error. It throws on an undefined reason or on invalid outcomes.
        /// </summary>
        internal bool Complete(SatBatchStopReason reason, DateTimeOffset at, IEnumerable<SatBatchJobOutcome> outcomes)
        {
            if (finished) return false;
            if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));
            var jobs = outcomes.ToArray();
            // Rejects more than ten jobs, job ids that are not exactly 64 hex characters, negative
            // counters, and undefined per-job reasons.
            if (jobs.Length > 10 || jobs.Any(j => j.Job.Length != 64
                    || j.Job.Any(c => !char.IsAsciiHexDigit(c))
                    || j.PendingQueries < 0 || j.ReviewQueries < 0
                    || j.PendingMetadataQueries < 0 || j.ReviewMetadataQueries < 0
                    || (j.Reason.HasValue && !Enum.IsDefined(j.Reason.Value))))
                throw new ArgumentException("Invalid anonymous session outcome.");
            try
            {
                var folder = SubmissionStoragePath.Check(Path.Combine(root, "SessionsV78"));
                Directory.CreateDirectory(folder);
                // CreateNew raises IOException if the session file already exists, so Complete
                // returns false instead of overwriting it.
                using var stream = new FileStream(
                    SubmissionStoragePath.Check(Path.Combine(folder, session + ".jsonl")),
                    FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                var line = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Version = 1,
                    Kind = "Terminal",
                    Session = session,
                    Started = started,
                    Completed = at,
                    ClockWentBack = at < started,
                    Reason = reason.ToString(),
                    Jobs = jobs.Select(j => new
                    {
                        j.Job,
                        State = j.State?.ToString() ?? "NotStarted",
                        j.XmlComplete,
                        j.PendingQueries,
                        j.ReviewQueries,
                        j.PendingMetadataQueries,
                        j.ReviewMetadataQueries,
                        j.PublicationVerified,
                        Reason = j.Reason?.ToString()
                    })
                });
                // A payload over 32768 bytes throws here, before anything is written to the new
                // file.
                if (line.Length > 32768) throw new InvalidDataException("Session evidence exceeds its bound.");
                stream.Write(line);
                stream.WriteByte((byte)'\n');
                // Flushes through to disk before finished is set. A failed attempt therefore never
                // marks the trace complete.
                stream.Flush(true);
                finished = true;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return false;
            }
        }
    }
}
