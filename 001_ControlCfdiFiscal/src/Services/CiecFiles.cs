/*
 * Receives downloaded CFDI XML files, metadata TXT files and ZIP packages into a task folder,
 * checks each file against the task's RFC, direction and period filters, and records every outcome
 * in a JSON manifest beside the files. Each new UUID is stored once with the SHA-256 of its first
 * content. The same bytes again are counted as a duplicate, and different bytes are kept apart as
 * a conflict. A task starts either from the constructor or from OpenSaved, which rebuilds the
 * state from the manifest and rechecks every stored file against its hash. ReceiveAsync is then
 * called per download, and export rereads the files to build the output. One semaphore guards all
 * shared lists and counters across these calls.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

// Persistencia de recepción, duplicados internos y cancelación segura.
internal sealed class CiecFiles
{
    /// <summary>
    /// The checked context whose RFC, period, direction and destination drive Accepts, the manifest
    /// and the export coverage.
    /// </summary>
    internal CiecContext Context { get; }
    /// <summary>
    /// The task folder, named "CIEC-" plus a 32-hex-digit GUID directly under Context.Destination;
    /// the private constructor insists on exactly this shape.
    /// </summary>
    internal string Output { get; }
    /// <summary>
    /// While null, the manifest and coverage text fall back to the pending or assisted wording;
    /// once set, it fills both AutomationSummary and TechnicalCompositionReason in the manifest.
    /// </summary>
    internal string? AutomationSummary { get; set; }
    /// <summary>
    /// Copies the keys under the gate, so the caller gets a snapshot it can use while later
    /// receives change seen; the comparison ignores case like the dictionary.
    /// </summary>
    internal async Task<HashSet<string>> AcceptedUuidsAsync(CancellationToken token)
    {
        await gate.WaitAsync(token);
        try { return seen.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase); } finally { gate.Release(); }
    }
    /// <summary>
    /// Built fresh on every read; Imported and Conflicts come from the list sizes rather than
    /// counters, so they always equal the number of stored files.
    /// </summary>
    internal CiecCounts Counts => new(downloaded, validated, xml.Count, duplicates, conflicts.Count, rejected, metadata, interrupted);
    /// <summary>
    /// 10,485,760 = 10 × 1,048,576 bytes, the per-file and per-ZIP-entry ceiling applied on
    /// receive, on reopen and on export.
    /// </summary>
    internal const int MaxDownloadBytes = 10_485_760;
    /// <summary>
    /// Caps the receipt history; once reached, Receive counts rejections without adding receipts.
    /// </summary>
    internal const int MaxReviewedEntries = 5_000;
    /// <summary>
    /// gate is a one-slot semaphore serializing receive, interruption notes and export; seen maps
    /// each accepted UUID to the uppercase hex SHA-256 of its first stored content.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1); private readonly Dictionary<string,string> seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// xml holds absolute paths of first originals, and conflicts holds later, different contents
    /// for an already seen UUID.
    /// </summary>
    private readonly List<string> xml = new(), conflicts = new();
    /// <summary>
    /// Keyed by absolute path; export rehashes each file and compares it here to detect removed or
    /// altered originals.
    /// </summary>
    private readonly Dictionary<string,string> storedHashes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CiecReceipt> receipts = new();
    /// <summary>
    /// savedBytes totals every written XML, conflict and metadata file against the 67,108,864-byte
    /// (64 MB) cap.
    /// </summary>
    private long savedBytes; private int downloaded, validated, duplicates, rejected, metadata, interrupted;
    /// <summary>
    /// Creates a fresh task folder and writes the manifest at once, so even a task with no
    /// downloads can be reopened.
    /// </summary>
    internal CiecFiles(CiecContext context)
    {
        Context = context.Checked();
        Directory.CreateDirectory(Context.Destination);
        Output = SubmissionStoragePath.Check(Path.Combine(Context.Destination, "CIEC-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Output);
        SaveManifest();
    }
    /// <summary>
    /// Reopen path: the folder must exist, its parent must equal Destination ignoring case, and its
    /// name after the five-character "CIEC-" prefix must parse as an "N" GUID.
    /// </summary>
    private CiecFiles(CiecContext context, string output)
    {
        Context = context.Checked(); Output = SubmissionStoragePath.Check(output);
        if (!Directory.Exists(Output) || !string.Equals(Path.GetDirectoryName(Output), Context.Destination, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(Output).StartsWith("CIEC-", StringComparison.Ordinal) || !Guid.TryParseExact(Path.GetFileName(Output)[5..], "N", out _)) throw new InvalidDataException("Carpeta de tarea CIEC incompatible.");
    }
    /// <summary>
    /// Rebuilds all state from a saved manifest; any listed file that is missing, resized, rehashed
    /// differently or outside the filters throws, so no partially trusted task is returned.
    /// </summary>
    internal static CiecFiles OpenSaved(string manifestPath)
    {
        manifestPath = SubmissionStoragePath.Check(manifestPath);
        // Bounds the manifest between 2 bytes (the smallest JSON object) and 2,097,152 bytes
        // before parsing.
        if (Path.GetFileName(manifestPath) != "Recepcion-CIEC.json" || new FileInfo(manifestPath).Length is < 2 or > 2_097_152) throw new InvalidDataException("Selecciona Recepcion-CIEC.json de una tarea guardada.");
        using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath), new JsonDocumentOptions { MaxDepth = 12 });
        var root = document.RootElement;
        var version = root.GetProperty("Version").GetString();
        // Either accepted version string can be reopened; SaveManifest always writes the later
        // one, so an older task is rewritten in the newer form on its next save.
        if (version is not ("0.14.4.1" or "0.14.4.10")) throw new InvalidDataException("Versión de recepción incompatible.");
        var output = Path.GetDirectoryName(manifestPath)!; var destination = Path.GetDirectoryName(output)!;
        var direction = root.GetProperty("Direction").GetString();
        if (direction is not ("Emitidos" or "Recibidos" or "Ambos")) throw new InvalidDataException("Sentido incompatible.");
        var from = DateTime.ParseExact(root.GetProperty("From").GetString()!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var to = DateTime.ParseExact(root.GetProperty("To").GetString()!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // "Emitidos" sets the issued flag, "Ambos" sets Both, and "Recibidos" leaves both false;
        // destination comes from the folder layout, one level above the task folder.
        var files = new CiecFiles(new(root.GetProperty("Rfc").GetString() ?? throw new InvalidDataException("RFC ausente."), from, to, direction == "Emitidos", destination) { Both = direction == "Ambos" }, output);
        // Results must be an array of at most 5,000 receipts, the same cap used while receiving.
        var results = root.GetProperty("Results"); if (results.ValueKind != JsonValueKind.Array || results.GetArrayLength() > MaxReviewedEntries) throw new InvalidDataException("Historial excesivo.");
        foreach (var item in results.EnumerateArray())
        {
            var receipt = JsonSerializer.Deserialize<CiecReceipt>(item) ?? throw new InvalidDataException("Registro vacío.");
            // Uuid and Sha256 may be null because rejection receipts carry neither.
            if (receipt.State is null || receipt.File is null || receipt.State.Length > 220 || receipt.File.Length > 160 || receipt.Uuid?.Length > 40 || receipt.Sha256?.Length > 64) throw new InvalidDataException("Registro incompatible.");
            // An empty File marks a receipt with no stored file, such as a rejection or a
            // duplicate, which is kept only as history.
            if (receipt.File.Length > 0)
            {
                var parts = receipt.File.Split('/', '\\');
                // The path must be exactly folder/name: "XML/<guid>.xml" passes, while
                // "XML/sub/<guid>.xml" splits into three parts and fails. Metadata requires .txt
                // and the other two folders require .xml.
                if (parts.Length != 2 || parts[0] is not ("XML" or "Conflictos" or "Metadata") || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(parts[1]), "N", out _) || Path.GetExtension(parts[1]) != (parts[0] == "Metadata" ? ".txt" : ".xml")) throw new InvalidDataException("Ruta de original incompatible.");
                var path = SubmissionStoragePath.Check(Path.Combine(output, parts[0], parts[1]));
                // Size is checked before reading and again after, since the file may change in
                // between.
                if (new FileInfo(path).Length is < 1 or > MaxDownloadBytes) throw new CiecOriginalChangedException();
                // Convert.ToHexString yields uppercase hex, matching how Receive recorded the
                // hash.
                var xmlBytes = File.ReadAllBytes(path); if (xmlBytes.Length is < 1 or > MaxDownloadBytes || receipt.Sha256 != Convert.ToHexString(SHA256.HashData(xmlBytes))) throw new CiecOriginalChangedException();
                // Applies the same 64 MB running total as receiving, counting metadata too.
                files.savedBytes += xmlBytes.Length; if (files.savedBytes > 67_108_864) throw new InvalidDataException("Tarea fuera de límites locales.");
                if (parts[0] == "Metadata")
                {
                    if (receipt.State != "Metadata guardada; no importada como CFDI") throw new InvalidDataException("Metadata incompatible."); files.metadata++;
                }
                else
                {
                    var cfdi = new CfdiReader().Read(xmlBytes);
                    // A stored CFDI must still pass the task filters and carry the UUID its
                    // receipt recorded.
                    if (!files.Context.Accepts(cfdi) || !string.Equals(cfdi.Uuid, receipt.Uuid, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Original ajeno a tarea.");
                    files.storedHashes.Add(path, receipt.Sha256);
                    if (parts[0] == "XML")
                    {
                        // Receipt order matters: a UUID's XML entry must precede its conflicts,
                        // and a second XML entry for the same UUID fails TryAdd.
                        if (receipt.State != "Importado documentalmente; vigencia y fiscalidad pendientes" || !files.seen.TryAdd(cfdi.Uuid, receipt.Sha256)) throw new InvalidDataException("Primer original ambiguo.");
                        files.xml.Add(path);
                    }
                    else
                    {
                        // A conflict needs an earlier primary for its UUID, and its hash must
                        // differ from the primary's.
                        if (receipt.State != "Conflicto UUID; primer contenido conservado, revisar originales" || !files.seen.TryGetValue(cfdi.Uuid, out var first) || first == receipt.Sha256) throw new InvalidDataException("Conflicto sin original principal.");
                        files.conflicts.Add(path);
                    }
                }
            }
            files.receipts.Add(receipt);
        }
        var counts = JsonSerializer.Deserialize<CiecCounts>(root.GetProperty("Counts")) ?? throw new InvalidDataException("Contadores ausentes.");
        // Imported, Conflicts and Metadata must match the files just verified, the other counters
        // are only range-checked, and the 2,000-file total matches Receive.
        if (new[] { counts.Downloaded, counts.Validated, counts.Imported, counts.Duplicates, counts.Conflicts, counts.Rejected, counts.Metadata, counts.Interrupted }.Any(n => n is < 0 or > 100_000) || counts.Imported != files.xml.Count || counts.Conflicts != files.conflicts.Count || counts.Metadata != files.metadata || files.xml.Count + files.conflicts.Count > 2000) throw new InvalidDataException("Contadores incompatibles.");
        files.downloaded = counts.Downloaded; files.validated = counts.Validated; files.duplicates = counts.Duplicates; files.rejected = counts.Rejected; files.interrupted = counts.Interrupted;
        return files;
    }
    /// <summary>
    /// Takes no token, so the wait cannot be cancelled and the interruption is always counted and
    /// saved.
    /// </summary>
    internal async Task NoteInterruptedAsync()
    {
        await gate.WaitAsync(); try { interrupted++; SaveManifest(); } finally { gate.Release(); }
    }
    /// <summary>
    /// Receives one completed browser download under the gate: an XML or metadata TXT as is, a ZIP
    /// package entry by entry (only .xml and .txt entries, each read up to the 10 MB limit). The
    /// manifest is saved afterwards even when cancellation stops a package part-way.
    /// </summary>
    internal async Task ReceiveAsync(string path, string kind, CancellationToken cancellation)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            path = SubmissionStoragePath.Check(path);
            // An empty or oversized download counts only as a rejection; downloaded is not
            // incremented, and the finally block still saves the manifest.
            if (new FileInfo(path).Length is < 1 or > MaxDownloadBytes) { Reject("Descarga vacía o mayor a 10 MB"); return; }
            var bytes = await File.ReadAllBytesAsync(path, cancellation);
            downloaded++;
            // Any kind other than ".zip" goes to Receive, which treats everything except ".txt" as
            // XML.
            if (kind != ".zip") { Receive(bytes, kind, cancellation); return; }
            try
            {
                using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(bytes, false), System.IO.Compression.ZipArchiveMode.Read);
                foreach (var entry in archive.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Directory entries end in '/' and are skipped without a receipt.
                    if (entry.FullName.EndsWith('/')) continue;
                    // Lowercasing lets ".XML" or ".TXT" entries through as ".xml" or ".txt".
                    var extension = Path.GetExtension(entry.Name).ToLowerInvariant();
                    if (extension is not (".xml" or ".txt") || entry.Length > MaxDownloadBytes) { Reject("Entrada del paquete no admitida o mayor a 10 MB"); continue; }
                    using var content = entry.Open();
                    using var buffer = new MemoryStream();
                    // The declared length is not trusted: reading stops one byte past the limit.
                    var chunk = new byte[81920];
                    int read;
                    while (buffer.Length <= MaxDownloadBytes && (read = await content.ReadAsync(chunk, cancellation)) > 0) buffer.Write(chunk, 0, read);
                    // A buffer above the limit after the loop means the entry held more data than
                    // allowed, whatever length it declared.
                    if (buffer.Length > MaxDownloadBytes) { Reject("Entrada del paquete mayor a 10 MB"); continue; }
                    Receive(buffer.ToArray(), extension, cancellation);
                }
            }
            catch (InvalidDataException) { Reject("Paquete ZIP ilegible"); }
        }
        finally
        {
            // The nested try releases the gate even when SaveManifest throws.
            try { SaveManifest(); } finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Classifies one file's bytes while the caller holds the gate; each branch adds at most one
    /// receipt.
    /// </summary>
    private void Receive(byte[] bytes, string ext, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // At the cap, the file is counted as rejected but gets no receipt.
        if (receipts.Count >= MaxReviewedEntries) { rejected++; return; }
        if (ext == ".txt")
        {
            // Metadata se valida como texto y se publica sin XML ni UUID.
            if (bytes.Length == 0 || bytes.AsSpan().Contains((byte)0) || bytes[0] == (byte)'<' || bytes.Length > 1 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K') { Reject("TXT incompatible con metadata de texto"); return; }
            // Written as a subtraction so the check cannot overflow. For example, with 60 MB
            // already saved, only 4,194,304 more bytes fit. Metadata is checked against the same
            // 64 MB savedBytes total as XML, matching the limit applied on reopen.
            if (bytes.Length > 67_108_864 - savedBytes) { Reject("Límite de almacenamiento local"); return; }
            // Publish runs before any counter changes, so a cancellation thrown inside it leaves
            // the counts untouched.
            var txt = Publish(bytes, "Metadata", ".txt", cancellation); savedBytes += bytes.Length; metadata++; validated++; receipts.Add(new(txt, "Metadata guardada; no importada como CFDI", null, Convert.ToHexString(SHA256.HashData(bytes)))); return;
        }
        CfdiDocument d;
        // Only these four exception types become a rejection; any other exception from the reader
        // propagates to ReceiveAsync.
        try { d = new CfdiReader().Read(bytes); }
        catch (Exception ex) when (ex is XmlException or FormatException or OverflowException or ArgumentException) { Reject("XML ilegible, inseguro o fuera de CFDI 4.0 y 3.3"); return; }
        // validated counts every parsed CFDI, including ones the filters reject next.
        validated++;
        if (!Context.Accepts(d)) { Reject("CFDI fuera de RFC, sentido o periodo de emisión local"); return; }
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (seen.TryGetValue(d.Uuid, out var original))
        {
            // Identical bytes for a known UUID write nothing and leave a receipt with an empty
            // File.
            if (original == hash) { duplicates++; receipts.Add(new("", "Duplicado; no se repite", d.Uuid, hash)); return; }
            if (bytes.Length > 67_108_864 - savedBytes || xml.Count + conflicts.Count >= 2000) { Reject("Límite local de 2,000 XML o 64 MB; conflicto no guardado"); return; }
            // seen keeps the first hash, so a third distinct version of the same UUID is also
            // stored as a conflict.
            var xmlPath = Publish(bytes, "Conflictos", ".xml", cancellation); savedBytes += bytes.Length; conflicts.Add(Path.Combine(Output, xmlPath)); storedHashes.Add(Path.Combine(Output, xmlPath), hash); receipts.Add(new(xmlPath, "Conflicto UUID; primer contenido conservado, revisar originales", d.Uuid, hash)); return;
        }
        if (xml.Count + conflicts.Count >= 2000 || bytes.Length > 67_108_864 - savedBytes) { Reject("Límite local de 2,000 XML o 64 MB"); return; }
        // The receipt keeps Publish's relative path, while xml and storedHashes use the absolute
        // path that export rereads.
        var xmlName = Publish(bytes, "XML", ".xml", cancellation); savedBytes += bytes.Length; seen.Add(d.Uuid, hash); xml.Add(Path.Combine(Output, xmlName)); storedHashes.Add(Path.Combine(Output, xmlName), hash); receipts.Add(new(xmlName, "Importado documentalmente; vigencia y fiscalidad pendientes", d.Uuid, hash));
    }
    /// <summary>
    /// Writes the bytes under a new GUID name with CreateNew and returns folder plus name joined by
    /// the platform separator; OpenSaved splits on both slash kinds.
    /// </summary>
    private string Publish(byte[] bytes, string folder, string extension, CancellationToken cancellation)
    {
        var destination = SubmissionStoragePath.Check(Path.Combine(Output, folder)); Directory.CreateDirectory(destination);
        var name = Guid.NewGuid().ToString("N") + extension; var target = SubmissionStoragePath.Check(Path.Combine(destination, name));
        // The last cancellation point; once writing starts, the file is completed.
        cancellation.ThrowIfCancellationRequested();
        using (var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(bytes);
        return Path.Combine(folder, name);
    }
    /// <summary>
    /// Rejections are always counted, but a receipt is added only below the 5,000-entry cap.
    /// </summary>
    private void Reject(string reason) { rejected++; if (receipts.Count < MaxReviewedEntries) receipts.Add(new("", reason, null, null)); }
    private void SaveManifest()
    {
        // Escritura atómica evita leer contadores mezclados si Windows falla a
        // medio reemplazo.
        var manifest = SubmissionStoragePath.Check(Path.Combine(Output, "Recepcion-CIEC.json")); var temp = Path.Combine(Output, Guid.NewGuid().ToString("N") + ".tmp");
        // Completeness and the partial-limit kind are always null and HistoryFinalized is always
        // false; TechnicalLimitsReached turns true once receipts reach 5,000.
        var json = JsonSerializer.Serialize(new { Version = "0.14.4.10", Schema = 2, SavedAt = DateTimeOffset.UtcNow, Rfc = Context.Rfc, From = Context.From.ToString("yyyy-MM-dd"), To = Context.To.ToString("yyyy-MM-dd"), Direction = Context.DirectionLabel, Counts, Completeness = (int?)null, ExternalPartialLimitKind = (int?)null, HistoryFinalized = false, AutomationSummary = AutomationSummary ?? "Consulta y conciliación SAT pendientes; no se declara completa la tarea.", TechnicalCompositionReason = AutomationSummary, TechnicalLimitsReached = receipts.Count >= MaxReviewedEntries, PrivacyNotice = "Filtros locales por emisión. Máximo 5,000 entradas revisadas. No confirma universo completo, vigencia ni cancelación SAT. XML, metadata y reporte contienen datos fiscales sin cifrar.", Results = receipts }, new JsonSerializerOptions { WriteIndented = true });
        // If Move fails, the finally block deletes the temporary file and the previous manifest
        // stays as it was.
        try { File.WriteAllText(temp, json, new UTF8Encoding(false)); File.Move(temp, manifest, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Returns only the first Excel path of the organized output.
    /// </summary>
    internal async Task<string> ExportAsync(CancellationToken cancellation) => (await ExportOrganizedAsync(cancellation)).FirstExcel;

    /// <summary>
    /// Holds the gate for the whole export, including the background work, so no receive can change
    /// the file lists or hashes mid-export.
    /// </summary>
    internal async Task<OrganizedOutputResult> ExportOrganizedAsync(CancellationToken cancellation, bool generatePdf = false,
        string? protectedFolder = null)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            // At least one primary XML is needed; conflicts alone cannot produce an export.
            if (xml.Count == 0) throw new InvalidOperationException("Todavía no hay CFDI aceptados para Excel.");
            // Primaries are loaded first, then conflicts; primarySources tells the two apart when
            // a read fails.
            var sources = xml.Concat(conflicts).ToArray();
            var primarySources = xml.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return await Task.Run(() =>
            {
                var batch = new DocumentaryBatchLoader().LoadCaptured((accept, record) =>
                {
                    var accepted = 0;
                    foreach (var source in sources)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var label = Path.GetRelativePath(Output, source);
                        try
                        {
                            SubmissionStoragePath.Check(source);
                            if (new FileInfo(source).Length > MaxDownloadBytes) throw new InvalidDataException();
                            var bytes = File.ReadAllBytes(source);
                            // Every path in xml and conflicts has an entry in storedHashes, added
                            // both on receive and on reopen.
                            if (bytes.Length > MaxDownloadBytes || Convert.ToHexString(SHA256.HashData(bytes)) != storedHashes[source]) throw new InvalidDataException();
                            accept(label, bytes);
                        }
                        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                        {
                            // A bad primary aborts the whole export; a bad conflict is recorded as
                            // not imported and the loop goes on.
                            if (primarySources.Contains(source)) throw new CiecOriginalChangedException();
                            record(new(label, "No importado", "Original guardado ausente, alterado o fuera de límites; revisar recepción.", ""));
                        }
                        accepted++;
                    }
                    return new XmlBatchResult(sources.Length, accepted, false);
                }, d => Context.Accepts(d) ? null : "Fuera de filtros locales CIEC.", false);
                // A task covering both directions gets one coverage row per direction.
                var directions = Context.Both ? new[] { "Emitidos", "Recibidos" } : new[] { Context.DirectionLabel };
                var coverage = new GeneralDownloadCoverage(Context.Rfc, directions.Select(direction => new GeneralDownloadCoverageRow(
                    "Recepción CIEC " + (AutomationSummary is null ? "asistida" : "automática") + " - " + direction,
                    direction, "XML", Context.From, Context.To, null, "Cobertura no confirmada",
                    "RFC y periodo delimitan esta tarea por emisión. " + (AutomationSummary ?? "Consulta SAT automática sin ejecutar en esta sesión.") +
                    " Contadores globales de tarea: " + CiecBrowserSession.CountsText(Counts) + " La metadata TXT se conserva por separado, sin conciliar ni importar."
                )).ToArray(), []);
                // A batch the loader marks as cancelled is surfaced as a cancellation of this
                // call.
                if (batch.Result.WasCancelled) throw new OperationCanceledException(cancellation);
                cancellation.ThrowIfCancellationRequested();
                return OrganizedOutputService.Publish(batch.WithCoverage(coverage), new(Context.Rfc, Context.From, Context.To, Context.Destination, generatePdf), cancellation, protectedFolder);
            }, cancellation);
        }
        finally { gate.Release(); }
    }
}

/// <summary>
/// Thrown when a stored primary original is missing or its content no longer matches the recorded
/// hash, on reopen or on export.
/// </summary>
internal sealed class CiecOriginalChangedException : InvalidOperationException
{
    internal CiecOriginalChangedException() : base("Falta un XML principal o cambió su contenido. Restaura el original antes de generar Excel; los reportes anteriores se conservaron.") { }
}
