/*
 * Gathers the XML and ZIP files from a user selection of files and folders, then feeds them one at
 * a time to the XML importer while enforcing an entry count limit and a total XML byte limit.
 * Selection is validated and deduplicated first, and an empty result throws before any import
 * starts. Hitting either limit raises a private exception that becomes a single
 * InvalidDataException, so no partial batch comes back from a limit failure. The progress callback
 * receives the running count of reviewed entries.
 */
using System.IO;
using System.Threading;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Collects only explicit XML/ZIP selections without following reparse points.</summary>
internal static class ImporterBatchReader
{
    /// <summary>
    /// Private so that only the limit checks in this class can raise it and only the catch below
    /// handles it.
    /// </summary>
    private sealed class ImporterCapacityException : Exception;

    internal static DocumentaryBatch Load(IEnumerable<string> selected, CancellationToken token = default, Action<int>? progress = null)
    {
        // Full paths compared without case let a file picked directly and also found through its
        // folder count once.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string path)
        {
            files.Add(Path.GetFullPath(path));
            // The check runs after each insert, so duplicates never count and the 20,001st
            // distinct file throws.
            if (files.Count > 20_000) { throw new ArgumentException("Selecciona hasta 20,000 archivos; divide la selección antes de importar."); }
        }

        foreach (var item in selected)
        {
            token.ThrowIfCancellationRequested();
            var path = SubmissionStoragePath.Check(item);
            if (Directory.Exists(path))
            {
                // System files and reparse points are skipped, so links are not followed. Because
                // inaccessible entries are not ignored, an unreadable subfolder throws instead of
                // being silently left out.
                foreach (var candidate in Directory.EnumerateFiles(path, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = false,
                    AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
                }))
                {
                    token.ThrowIfCancellationRequested();
                    var extension = Path.GetExtension(candidate).ToLowerInvariant();
                    if (extension is ".xml" or ".zip") { Add(candidate); }
                }
            }
            else if (File.Exists(path) && Path.GetExtension(path).ToLowerInvariant() is ".xml" or ".zip")
            {
                Add(path);
            }
            else
            {
                throw new ArgumentException("Selecciona XML, ZIP o una carpeta existente.");
            }
        }

        if (files.Count == 0)
        {
            throw new ArgumentException("No se encontraron XML o ZIP.");
        }
        try
        {
            // Each reviewed entry, whether accepted XML or a recorded outcome, counts once toward
            // the entry limit and reports progress.
            XmlBatchResult Visit(Action<string, byte[]> accept, Action<ImportOutcome> record)
            {
                var reviewed = 0;
                long bytes = 0;
                var stop = false;
                // The flag is set before throwing, so the file loop also ends at its next check
                // however control returns from the importer.
                void ReviewChanged()
                {
                    if (reviewed >= ImporterXmlIdentity.MaxEntries)
                    {
                        stop = true;
                        throw new ImporterCapacityException();
                    }
                    progress?.Invoke(++reviewed);
                }

                void Accept(string label, byte[] xml)
                {
                    // Comparing with the remaining allowance instead of bytes + xml.Length avoids
                    // a long overflow; with an allowance of 10 bytes left, a 20-byte entry is
                    // refused.
                    if (xml.Length > ImporterXmlIdentity.MaxBytes - bytes)
                    {
                        stop = true;
                        throw new ImporterCapacityException();
                    }
                    // The count check runs before any bytes are added, so an entry refused for
                    // count adds nothing to the byte total.
                    ReviewChanged();
                    bytes += xml.Length;
                    accept(label, xml);
                }

                void Record(ImportOutcome outcome)
                {
                    ReviewChanged();
                    record(outcome);
                }

                // Sorting makes the import order, and so the progress numbering, the same for the
                // same selection.
                foreach (var path in files.Order(StringComparer.OrdinalIgnoreCase))
                {
                    if (stop)
                    {
                        break;
                    }
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    // A fresh importer handles a single path per call, so the stop and
                    // cancellation checks run between files.
                    var result = new XmlBatchImporter().Visit(new[] { path }, Accept, Record, token, null);
                    if (result.WasCancelled)
                    {
                        break;
                    }
                    if (stop)
                    {
                        break;
                    }
                }
                // Reports the total files, the entries reviewed and whether cancellation cut the
                // walk short.
                return new XmlBatchResult(files.Count, reviewed, token.IsCancellationRequested);
            }
            return new DocumentaryBatchLoader().LoadCaptured(Visit, null, true);
        }
        catch (ImporterCapacityException)
        {
            // Both limits map to one message.
            throw new InvalidDataException("La selección supera 20,000 entradas o 512 MiB de XML. No se publicó una salida parcial; divide los archivos. Los originales de origen permanecen disponibles.");
        }
    }
}
