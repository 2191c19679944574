/*
 * Keeps, per output folder, a JSON record of the Excel workbooks last published there and moves
 * superseded ones into an archive. Apply groups the newly published files by directory and reads
 * that directory's record. Earlier entries still in the folder, not republished now, and still
 * matching their stored SHA-256 are moved to ExcelAnteriores under the folder's key. The record is
 * then rewritten with the new files plus the entries kept. IO, access, JSON, argument and
 * unsupported-path errors end the work silently, and the paths moved so far are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal static class SatExcelSupersede
{
    internal static string DefaultRoot => GeneralSatWorkspace.DefaultFolder;

    /// <summary>
    /// The first 24 hex characters of SHA-256 over the full path, with trailing backslashes removed
    /// and uppercased. Case or trailing-separator variants of one folder therefore share a record.
    /// </summary>
    private static string Key(string folder) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Path.GetFullPath(folder).TrimEnd('\\').ToUpperInvariant())))
            .Substring(0, 24)
            .ToLowerInvariant();

    internal static IReadOnlyList<string> Apply(IEnumerable<string> publishedExcel, string? technicalRoot = null, bool moveOlder = true)
    {
        var moved = new List<string>();
        try
        {
            var root = technicalRoot ?? DefaultRoot;
            // Missing files are dropped, then paths are normalized, deduplicated
            // case-insensitively and grouped by directory.
            var groups = publishedExcel
                .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
                .Select(p => Path.GetFullPath(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
                .GroupBy(p => Path.GetDirectoryName(p)!, StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                var key = Key(group.Key);
                var recordFolder = SubmissionStoragePath.Check(Path.Combine(root, "ExcelPublicado"));
                Directory.CreateDirectory(recordFolder);
                var recordPath = Path.Combine(recordFolder, key + ".json");
                var kept = new List<Entry>();
                foreach (var entry in Read(recordPath))
                {
                    // Entries that are republished now, no longer exist, or point into another
                    // directory are not kept, so they leave the record.
                    if (group.Contains(entry.Path, StringComparer.OrdinalIgnoreCase)
                        || !File.Exists(entry.Path)
                        || !string.Equals(Path.GetDirectoryName(entry.Path), group.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // With moveOlder false, older workbooks stay in place and stay listed.
                    if (!moveOlder)
                    {
                        kept.Add(entry);
                        continue;
                    }

                    try
                    {
                        // A workbook changed since it was recorded is left in place and dropped
                        // from the record.
                        if (!OrganizedBatchPublisher.FileHash(entry.Path).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var archive = SubmissionStoragePath.Check(Path.Combine(root, "ExcelAnteriores", key));
                        Directory.CreateDirectory(archive);
                        var target = Path.Combine(archive, Path.GetFileName(entry.Path));
                        // On a name clash in the archive, 8 hex characters are appended and the
                        // extension is always .xlsx.
                        if (File.Exists(target))
                        {
                            target = Path.Combine(
                                archive,
                                Path.GetFileNameWithoutExtension(entry.Path) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xlsx");
                        }

                        File.Move(entry.Path, target);
                        moved.Add(entry.Path);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // If hashing or moving fails, the entry stays in the record so a later
                        // Apply tries it again.
                        kept.Add(entry);
                    }
                }

                // The new files are hashed now and listed before the kept entries.
                var entries = group
                    .Select(p => new Entry(p, OrganizedBatchPublisher.FileHash(p)))
                    .Concat(kept)
                    .ToArray();
                // Writing to a temporary file and then moving it over the record replaces the
                // record in one step.
                var temporary = recordPath + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(entries));
                File.Move(temporary, recordPath, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
        }

        return moved;
    }

    private static Entry[] Read(string record)
    {
        try
        {
            if (!File.Exists(record))
            {
                return Array.Empty<Entry>();
            }

            // A JSON null or a corrupt record reads as empty, so its entries are forgotten.
            return JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(record)) ?? Array.Empty<Entry>();
        }
        catch (JsonException)
        {
            return Array.Empty<Entry>();
        }
    }

    private sealed record Entry(string Path, string Sha256);
}
