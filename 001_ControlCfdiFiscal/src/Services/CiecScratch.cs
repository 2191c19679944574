/*
 * Creates a per-session scratch folder under the temp directory, with Browser and Downloads
 * subfolders, and records its owner so leftover folders can be removed later. The constructor
 * writes a marker file, an owner JSON naming the host process, and a cleanup-pending marker.
 * BindBrowser and Released change the in-memory owner and rewrite that JSON through SaveOwner.
 * DeleteOwned removes a folder only if its name, marker and owner record check out and its
 * recorded processes are gone, while RetryPending sweeps Root for folders still carrying the
 * pending marker.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal sealed partial class CiecScratch
{
    /// <summary>
    /// In-memory copy of the owner record; each change is followed by SaveOwner so the JSON on disk
    /// matches it.
    /// </summary>
    private CiecScratch.Owner owner;
    internal static string Root => Path.Combine(Path.GetTempPath(), "ControlCfdiFiscal-CIEC");
    internal string DirectoryPath { get; }
    internal string ProfilePath => Path.Combine(DirectoryPath, "Browser");
    internal string DownloadsPath => Path.Combine(DirectoryPath, "Downloads");

    internal CiecScratch()
    {
        SubmissionStoragePath.Check(Root);
        Directory.CreateDirectory(Root);
        DirectoryPath = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DirectoryPath);
        // DeleteOwned compares this exact file name and content, so changing either leaves
        // existing folders undeletable.
        File.WriteAllText(Path.Combine(DirectoryPath, "Owned-v14.4.marker"), "ControlCfdiFiscal-CIEC-v1");
        Directory.CreateDirectory(DownloadsPath);
        using var process = Process.GetCurrentProcess();
        // The host start time in ticks, together with the PID, lets ProcessAlive tell this process
        // from a later one reusing the PID; the nonce is the folder name, which ReadOwner
        // requires.
        owner = new Owner(1, Path.GetFileName(DirectoryPath), process.Id, process.StartTime.ToUniversalTime().Ticks,
            null, null, false, "CiecApplication");
        SaveOwner();
        // Written right after creation so that a folder whose Delete never ran can still be found
        // by RetryPending.
        Pending();
    }

    private static Owner? ReadOwner(string full)
    {
        var file = SubmissionStoragePath.Check(Path.Combine(full, "Owner-v14.4.json"));
        // A missing file or one outside 2 to 4096 bytes yields null, which makes DeleteOwned keep
        // the folder.
        if (!File.Exists(file) || new FileInfo(file).Length is < 2 or > 4096)
            return null;
        var owner = JsonSerializer.Deserialize<Owner>(File.ReadAllBytes(file),
            new JsonSerializerOptions { MaxDepth = 4 });
        // An owner file copied from another folder is rejected because its nonce will not equal
        // this folder's name.
        return owner is { Schema: 1, HostPid: > 0, HostStartedUtcTicks: > 0, BrowserPid: null or > 0 }
            and { Nonce: var nonce, Origin: "CiecApplication" or "OfflineFixture" }
            && nonce == Path.GetFileName(full) ? owner : null;
    }

    /// <summary>
    /// Returns true if the process runs and its start matches, false if the PID is unknown, exited
    /// or restarted, and null if its state cannot be read.
    /// </summary>
    private static bool? ProcessAlive(int pid, long? start)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && (start is null || process.StartTime.ToUniversalTime().Ticks == start);
        }
        catch (ArgumentException) { return false; }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException) { return null; }
    }

    private void SaveOwner()
    {
        var target = SubmissionStoragePath.Check(Path.Combine(DirectoryPath, "Owner-v14.4.json"));
        var temporary = SubmissionStoragePath.Check(Path.Combine(DirectoryPath, Guid.NewGuid().ToString("N") + ".tmp"));
        try
        {
            // CreateNew refuses an existing temp name, and Flush(true) pushes the bytes to disk
            // before the move replaces the target.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var document = JsonSerializer.SerializeToUtf8Bytes(owner);
                stream.Write(document, 0, document.Length);
                stream.Flush(true);
            }
            // After a successful move the temp file no longer exists, so the finally block only
            // removes leftovers from a failed write.
            File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal void BindBrowser(uint pid)
    {
        long? start = null;
        try
        {
            // The checked cast throws OverflowException for a PID above int.MaxValue; it is not
            // caught here, so the owner record is left unchanged.
            using var process = Process.GetProcessById(checked((int)pid));
            start = process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { }
        // If the start time could not be read it stays null, and ProcessAlive then checks only the
        // PID.
        owner = owner with { BrowserPid = checked((int)pid), BrowserStartedUtcTicks = start, Released = false };
        SaveOwner();
    }

    internal void Released()
    {
        owner = owner with { Released = true };
        SaveOwner();
    }

    internal bool Delete() => DeleteOwned(DirectoryPath);

    /// <summary>
    /// Deletes a session folder only when it is a GUID-named child of Root carrying this program's
    /// marker and owner file, its browser is gone and its host has released it or is gone too. An
    /// unknown process state keeps the folder. True when the folder no longer exists.
    /// </summary>
    internal static bool DeleteOwned(string full)
    {
        try
        {
            full = SubmissionStoragePath.Check(full);
            if (!Directory.Exists(full)) return true;
            var marker = Path.Combine(full, "Owned-v14.4.marker");
            if (!string.Equals(Path.GetDirectoryName(full), Path.TrimEndingDirectorySeparator(SubmissionStoragePath.Check(Root)), StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(full), "N", out _) || !File.Exists(marker)
                || new FileInfo(marker).Length > 64 || File.ReadAllText(marker) != "ControlCfdiFiscal-CIEC-v1"
                || ReadOwner(full) is not { } owner)
                return false;
            // "!= false" keeps the folder both when the browser is alive and when its state is
            // unknown (null).
            if (owner.BrowserPid is int browser && ProcessAlive(browser, owner.BrowserStartedUtcTicks) != false) return false;
            // A released folder skips the host check, so it can be deleted while the host is still
            // running.
            if (!owner.Released && ProcessAlive(owner.HostPid, owner.HostStartedUtcTicks) != false) return false;
            Directory.Delete(full, true);
            return !Directory.Exists(full);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }

    internal static int RetryPending()
    {
        if (!Directory.Exists(Root))
            return 0;
        SubmissionStoragePath.Check(Root);
        var remaining = 0;
        // Folders without the pending marker are skipped and not counted in the returned total.
        foreach (var directory in Directory.EnumerateDirectories(Root))
            if (File.Exists(Path.Combine(directory, "Cleanup-pending.marker")) && !CiecScratch.DeleteOwned(directory))
                remaining++;
        return remaining;
    }

    internal void Pending()
    {
        // Write errors are swallowed, so such a folder is never retried by RetryPending.
        try { File.WriteAllText(Path.Combine(DirectoryPath, "Cleanup-pending.marker"), "Reintentar al abrir CIEC; no contiene credenciales"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal sealed record Owner(int Schema, string Nonce, int HostPid, long HostStartedUtcTicks,
        int? BrowserPid, long? BrowserStartedUtcTicks, bool Released, string Origin);
}
