/*
 * Appends JSON Lines records to a file created for each instance, each holding one serialized
 * object followed by a newline and flushed to disk. Writes go through a lock, and I/O, access and
 * disposed errors are swallowed so tracing never fails the caller. The constructor writes a
 * WINDOW_ACTIONS marker, Dispose writes WINDOW_END before closing, and later Record calls do
 * nothing.
 */
using System.Reflection;

namespace ControlCfdiFiscal.Services;

// Single-writer append-only log per process. Stores bounded markers without credentials, hashes or CFDI data.
internal sealed class SatIndividualSessionTrace : IDisposable
{
    private readonly object gate = new();
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly FileStream stream;
    private readonly string job;
    private readonly string source;
    private bool disposed;

    internal string FilePath { get; }
    internal static string AppVersion =>
        typeof(SatIndividualSessionTrace).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    internal SatIndividualSessionTrace(string job, string source, string folder)
    {
        this.job = job;
        // Any source other than Manual or Catalog is recorded as Unknown.
        this.source = source is "Manual" or "Catalog" ? source : "Unknown";
        Directory.CreateDirectory(folder);
        // A UTC timestamp plus a random GUID keeps names distinct, and CreateNew fails instead of
        // overwriting an existing file.
        FilePath = Path.Combine(folder, $"Individual-V82-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        stream = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        Record("WINDOW_ACTIONS");
    }

    internal string Source => source;

    internal void Record(string phase, string? cause = null, int? xml = null, bool? complete = null)
    {
        lock (gate)
        {
            if (disposed) return;
            try
            {
                var payload = new
                {
                    schema = 1,
                    app = AppVersion,
                    pid = Environment.ProcessId,
                    assembly = typeof(SatIndividualSessionTrace).Assembly.Location,
                    job,
                    source,
                    utc = DateTimeOffset.UtcNow,
                    relativeMilliseconds = Math.Round(clock.Elapsed.TotalMilliseconds, 3),
                    phase = Safe(phase),
                    cause = cause is null ? null : Safe(cause),
                    xml,
                    complete
                };
                stream.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload));
                stream.WriteByte((byte)'\n');
                // Flushing with true also pushes operating-system buffers to disk, so a crash
                // loses at most the record being written.
                stream.Flush(true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores, up to 80 characters; "XML-DONE!" becomes
    /// "XMLDONE".
    /// </summary>
    private static string Safe(string text) =>
        new(text.Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').Take(80).ToArray());

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            // The lock is re-entrant, so Record runs here and writes the end marker before
            // disposed blocks further records.
            Record("WINDOW_END");
            disposed = true;
            try { stream.Dispose(); }
            catch (IOException) { }
        }
    }
}
