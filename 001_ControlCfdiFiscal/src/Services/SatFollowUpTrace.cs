/*
 * Appends JSON Lines records about verification attempts and publication progress to one file per
 * job under the store root. Both methods share one lock so records from the two workers do not
 * interleave. Both skip all work when store.Active is set and stop appending once the file passes
 * 2 MiB. The listed I/O, permission and data errors are swallowed, so a failed trace does not
 * reach the caller. Request IDs are written only after SatPollingPolicy.Hash.
 */
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Best-effort follow-up trace. Hashes request IDs, writes no XML/UUID data.</summary>
internal static class SatFollowUpTrace
{
    /// <summary>
    /// Static lock shared by Record and Publication, so appends from every store and job in the
    /// process are serialized.
    /// </summary>
    private static readonly object sync = new();
    internal static void Record(GeneralSatJobStore store, string job,
        SatDownloadQuery query, SatVerificationAttempt attempt)
    {
        if (store.Active is not null) return;
        lock (sync)
        {
            try
            {
                // The folder and the final file path each go through SubmissionStoragePath.Check
                // after combining, because job is joined directly into the file name.
                string directory = SubmissionStoragePath.Check(Path.Combine(store.Root, "FollowUpV77"));
                Directory.CreateDirectory(directory);
                string path = SubmissionStoragePath.Check(Path.Combine(directory, job + ".jsonl"));
                using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                // Append opens at the end of the file, so Length is the existing size. Past
                // 2,097,152 bytes the record is dropped. One record can still push the file
                // slightly over the cap.
                if (stream.Length > 2 * 1024 * 1024) return;
                // Property names become the JSON keys. The Response-derived fields serialize as
                // null when the attempt has no response.
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Schema = 1, Worker = "Verification", Job = job,
                    Criteria = query.CriteriaHash, Request = SatPollingPolicy.Hash(attempt.RequestId),
                    From = query.Interval.Start, To = query.Interval.End,
                    Query = query.Direction.ToString(), Instrument = query.Content.ToString(),
                    attempt.StartedUtc, attempt.CompletedUtc, attempt.HttpStatus,
                    attempt.RetryNotBeforeUtc, attempt.Failure,
                    Status = attempt.Response?.Code, SatRequest = attempt.Response?.RequestCode,
                    State = attempt.Response?.RawState,
                    CfdiCount = attempt.Response?.CfdiCount,
                    Packages = attempt.Response?.PackageIds.Count
                });
                // The trailing newline keeps each record on one line, and Flush(true) pushes the
                // write through to disk before the lock is released.
                stream.Write(bytes); stream.WriteByte((byte)'\n'); stream.Flush(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
    }

    /// <summary>
    /// Reads the saved job for its requested period. InvalidDataException and
    /// CryptographicException are caught, so a saved job that cannot be opened just skips the
    /// record.
    /// </summary>
    internal static void Publication(GeneralSatJobStore store, SatPublicationWork work,
        string state, OrganizedOutputResult? result = null)
    {
        if (store.Active is not null) return;
        lock (sync)
        {
            try
            {
                GeneralSatSavedJob saved = store.Open(work.Job);
                string directory = SubmissionStoragePath.Check(Path.Combine(store.Root, "FollowUpV77"));
                Directory.CreateDirectory(directory);
                using FileStream stream = new(
                    SubmissionStoragePath.Check(Path.Combine(directory, work.Job + ".jsonl")),
                    FileMode.Append, FileAccess.Write, FileShare.Read);
                if (stream.Length > 2 * 1024 * 1024) return;
                // With no result argument, AvailableXml and the delivery count serialize as null.
                stream.Write(JsonSerializer.SerializeToUtf8Bytes(new
                {
                    Schema = 1, Worker = "Publication", Job = work.Job, work.Stamp,
                    From = saved.RequestedFrom, To = saved.RequestedThrough,
                    ObservedUtc = DateTimeOffset.UtcNow, State = state,
                    work.Complete, work.Pending, work.Review,
                    work.XmlComplete, work.PendingMetadataQueries,
                    work.ReviewMetadataQueries, result?.AvailableXml,
                    result?.Deliveries.Count
                }));
                stream.WriteByte((byte)'\n'); stream.Flush(true);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or System.Security.SecurityException
                or System.Security.Cryptography.CryptographicException) { }
        }
    }
}
