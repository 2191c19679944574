/*
 * Imports a selection of XML files, ZIP archives and folders into a dossier, within a budget
 * shared by the whole batch. Import binds the traversal to ImportService, which accepts the XML
 * and records the outcomes. Visit first has Expand turn the selection into a deduplicated, sorted
 * list of .xml and .zip paths. Visit then handles each path: XML bytes go straight to the accept
 * step, and each ZIP is inspected for entry counts and expanded size before any entry is opened.
 * The running count and byte total enforce the 5,000-entry and 200 MiB limits. Per-file failures
 * are recorded and counted, and cancellation returns early with WasCancelled set.
 */
using System.IO.Compression;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// SourceFiles is the number of expanded paths. EntriesReviewed counts standalone XML files,
/// non-directory ZIP entries and files recorded as failed.
/// </summary>
public sealed record XmlBatchResult(int SourceFiles, int EntriesReviewed, bool WasCancelled);

/// <summary>
/// Importa una selección acotada de XML o ZIP sin creer que un ZIP es fuente XML.
/// </summary>
public sealed class XmlBatchImporter
{
    public const int MaxSourceFiles = 5_000;
    /// <summary>
    /// 200 MiB, or 209,715,200 bytes, shared by standalone XML bytes and the expanded sizes
    /// reported for ZIPs.
    /// </summary>
    public const long MaxExpandedBytes = 200L * 1024 * 1024;
    private readonly ImportService importer = new();

    public XmlBatchResult Import(
        Dossier dossier,
        IEnumerable<string> selectedPaths,
        string actor,
        CancellationToken cancellation = default,
        Action<int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(dossier);
        return Visit(
            selectedPaths,
            (label, xml) => importer.Import(dossier, label, xml, actor),
            outcome => ImportService.Record(dossier, outcome, actor),
            cancellation,
            progress);
    }

    /// <summary>
    /// Accepting and recording are passed in as delegates, so the traversal and its limits do not
    /// depend on a Dossier.
    /// </summary>
    internal XmlBatchResult Visit(
        IEnumerable<string> selectedPaths,
        Action<string, byte[]> acceptXml,
        Action<ImportOutcome> record,
        CancellationToken cancellation = default,
        Action<int>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(selectedPaths);
        ArgumentNullException.ThrowIfNull(acceptXml);
        ArgumentNullException.ThrowIfNull(record);

        List<string> candidates;
        try
        {
            // Selection errors from Expand are ArgumentExceptions that reach the caller; only
            // cancellation is turned into a result, here (0, 0, true).
            candidates = Expand(selectedPaths, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new(0, 0, true);
        }

        var reviewed = 0;
        long expandedBytes = 0;
        foreach (var source in candidates)
        {
            if (cancellation.IsCancellationRequested) return new(candidates.Count, reviewed, true);
            var display = Path.GetFileName(source);
            // After 5,000 reviewed entries, each remaining path is recorded as a limit outcome
            // without being counted, so the count stays at 5,000.
            if (reviewed >= MaxSourceFiles)
            {
                record(new(display, "Límite", "No se procesó: el lote ya alcanzó 5,000 entradas.", ""));
                continue;
            }
            try
            {
                // A reparse point is rejected through the outer catch, which records the file and
                // continues with the next one.
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("No se admiten enlaces o redirecciones.");
                if (Path.GetExtension(source).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    var xml = ReadFile(source, CfdiReader.MaxFileBytes);
                    // Compares against the remaining budget, so the running total is never added
                    // before the check. With 150 MiB used, a 60 MiB file exceeds the 50 MiB left
                    // and is rejected.
                    if (xml.Length > MaxExpandedBytes - expandedBytes)
                        throw new InvalidDataException("El lote supera 200 MB de contenido XML/ZIP.");
                    expandedBytes += xml.Length;
                    acceptXml(display, xml);
                    reviewed++;
                    progress?.Invoke(reviewed);
                }
                else if (Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The compressed ZIP file itself is capped at 10 MiB.
                    var zip = ReadFile(source, 10 * 1024 * 1024);
                    var summary = PackageArchiveInspector.Inspect(zip, cancellation);
                    // The whole ZIP is rejected before any entry is imported. With 4,990 reviewed,
                    // a ZIP with 8 XML and 3 other files totals 5,001 and fails, then counts as
                    // one reviewed failure.
                    if (reviewed + summary.XmlFiles + summary.OtherFiles > MaxSourceFiles)
                        throw new InvalidDataException("El ZIP supera el límite de 5,000 entradas del lote.");
                    if (summary.ExpandedBytes > MaxExpandedBytes - expandedBytes)
                        throw new InvalidDataException("El lote supera 200 MB de contenido XML/ZIP.");
                    // The size reported by inspection is charged up front; each entry read below
                    // is still bounded on its own.
                    expandedBytes += summary.ExpandedBytes;
                    using var stream = new MemoryStream(zip, false);
                    using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                    foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith('/')))
                    {
                        if (cancellation.IsCancellationRequested) return new(candidates.Count, reviewed, true);
                        // Separators are flattened, so entry a/b.xml in lote.zip is labelled
                        // "lote.zip :: a_b.xml".
                        var entryLabel = display + " :: " + entry.FullName.Replace('\\', '/').Replace('/', '_');
                        if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            record(new(entryLabel, "Omitido", "La entrada ZIP no es XML; no se importó.", ""));
                        }
                        else
                        {
                            // A failed entry is recorded without stopping the remaining entries of
                            // the archive.
                            try
                            {
                                using var input = entry.Open();
                                var xml = ReadBounded(input, CfdiReader.MaxFileBytes);
                                acceptXml(entryLabel, xml);
                            }
                            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                            {
                                record(new(entryLabel, "No importado", "No se pudo leer la entrada XML del ZIP.", ""));
                            }
                        }
                        // Every non-directory entry counts, whether it was imported, skipped or
                        // failed.
                        reviewed++;
                        progress?.Invoke(reviewed);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Also catches cancellation thrown inside archive inspection, which receives the
                // token.
                return new(candidates.Count, reviewed, true);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
            {
                record(new(display, "No importado", "Archivo no accesible, ZIP inválido o límite local excedido.", ""));
                reviewed++;
                progress?.Invoke(reviewed);
            }
        }

        // Cancellation requested after the last path still reports WasCancelled.
        return new(candidates.Count, reviewed, cancellation.IsCancellationRequested);
    }

    internal static List<string> Expand(
        IEnumerable<string> selectedPaths,
        CancellationToken cancellation,
        Func<string, IEnumerable<string>>? enumerateFiles = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // Full paths are deduplicated case-insensitively and blank entries are dropped. More than
        // 5,000 distinct selections throws before any folder is enumerated.
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in selectedPaths)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(path)) selected.Add(Path.GetFullPath(path));
            if (selected.Count > MaxSourceFiles) throw new ArgumentException("Selecciona de 1 a 5,000 archivos o carpetas.");
        }
        if (selected.Count == 0) throw new ArgumentException("Selecciona de 1 a 5,000 archivos o carpetas.");
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The default enumeration recurses and skips system and reparse-point entries. Because
        // IgnoreInaccessible is false, an unreadable folder throws out of Expand.
        enumerateFiles ??= path => Directory.EnumerateFiles(path, "*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        });
        foreach (var path in selected)
        {
            cancellation.ThrowIfCancellationRequested();
            if (Directory.Exists(path))
            {
                // The selected folder itself is checked here, because AttributesToSkip filters
                // only what the enumeration yields.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new ArgumentException("No se admite una carpeta que sea enlace o redirección.");
                foreach (var child in enumerateFiles(path))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (IsSource(child)) Add(child);
                }
            }
            else if (File.Exists(path) && IsSource(path))
            {
                Add(path);
            }
            else
            {
                // A single path that is neither an existing folder nor an existing .xml or .zip
                // file aborts the whole selection.
                throw new ArgumentException("Selecciona archivos XML, ZIP o una carpeta existente.");
            }
        }
        cancellation.ThrowIfCancellationRequested();
        if (result.Count == 0) throw new ArgumentException("No se encontraron archivos XML o ZIP.");
        // Sorting makes the processing order independent of the order of the selection.
        return result.Order(StringComparer.OrdinalIgnoreCase).ToList();

        // Overlapping selections, such as a folder plus a file inside it, add that file once; the
        // limit applies to distinct files.
        void Add(string file)
        {
            result.Add(Path.GetFullPath(file));
            if (result.Count > MaxSourceFiles) throw new ArgumentException("La selección supera 5,000 archivos XML o ZIP.");
        }
    }

    private static bool IsSource(string path)
        => Path.GetExtension(path).Equals(".xml", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    private static byte[] ReadFile(string path, int maxBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over the limit are rejected before reading; ReadBounded checks the
        // limit again while it reads.
        if (stream.Length is > int.MaxValue or <= 0 || stream.Length > maxBytes)
            throw new InvalidDataException("Archivo vacío o mayor al límite local.");
        return ReadBounded(stream, maxBytes);
    }

    private static byte[] ReadBounded(Stream input, int maxBytes)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        // Each read asks for at most one byte past the limit. With a limit of 100 and 100 bytes
        // read, the next request is 1 byte. If that read returns 0 the stream ends exactly at the
        // limit; if it returns 1, the total of 101 throws.
        while ((count = input.Read(buffer, 0, Math.Min(buffer.Length, maxBytes + 1 - (int)memory.Length))) > 0)
        {
            if (memory.Length + count > maxBytes) throw new InvalidDataException("Entrada demasiado grande.");
            memory.Write(buffer, 0, count);
        }
        return memory.ToArray();
    }
}
