/*
 * Converts each distinct CFDI in an imported batch into a PDF under a "PDF" folder, filed as
 * emitidos, recibidos or sin clasificar by comparing the issuer and receiver RFC with the
 * classification RFC. Publish drives the flow: for every UUID it checks any PDFs already on disk
 * against a proof record kept in a protected folder, keeps or skips them, and renders and writes
 * only the missing files. Each PDF gets a proof with the XML hash, the PDF hash, the limited flag
 * and the layout, which ProofMatches later compares. If requested, the newly generated PDFs are
 * then merged into one file with an index, and a result report is saved in the protected folder.
 */
using System.IO;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;
/// <summary>Publica PDFs locales iniciados por Control CFDI; sólo archivos nuevos.</summary>
internal static class CfdiPdfPublisher
{
    /// <summary>
    /// Layout tag written into every proof; ProofMatches rejects any proof whose layout differs, so
    /// PDFs recorded under another layout count as unverified.
    /// </summary>
    private const string ApprovedLayout = "CFDI-DOCUMENTOS-1";
    /// <summary>
    /// Statuses that count as a delivered PDF; "Omitido" and "Error" are excluded.
    /// </summary>
    internal static bool Delivered(string status) => status is "Generado" or "Existente verificado" or "Limitado";
    /// <summary>
    /// A document is limited when its type is "T" or any finding blocks review or has code
    /// COMPLEMENTO_PENDIENTE or CFDI_33; limited PDFs are reported as "Limitado" instead of
    /// "Generado".
    /// </summary>
    internal static bool Limited(CfdiDocument d) => d.Type == "T" || d.Findings.Any(f => f.BlocksReview || f.Code is "COMPLEMENTO_PENDIENTE" or "CFDI_33");
    internal static ImportedDocument ApprovedSource(DocumentaryVariant variant)
    {
        // The bytes are hashed again so the PDF is rendered only from the XML that was imported;
        // the ordinal comparison needs variant.Sha256 in the uppercase hex form that
        // Convert.ToHexString produces.
        var bytes = variant.CopyXml();
        if (Convert.ToHexString(SHA256.HashData(bytes)) != variant.Sha256) throw new InvalidDataException("El XML original cambió antes de generar el PDF.");
        var d = new CfdiReader().Read(bytes);
        // A matching hash with a different UUID after parsing is also rejected, compared without
        // regard to case.
        if (!d.Uuid.Equals(variant.Uuid, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El UUID del XML original cambió antes de generar el PDF.");
        return new ImportedDocument { FileName = variant.Source, Sha256 = variant.Sha256, OriginalXml = bytes, Document = d };
    }
    internal static PdfPublication Publish(DocumentaryBatch batch, string destination, string? rfc = null, CancellationToken token = default, Action<int>? progress = null,
        bool combine = false, Func<ImportedDocument, CancellationToken, byte[]>? render = null, string? protectedFolder = null)
    {
        // The licence check and the cancellation checks run before any folder is created, so a
        // refused or cancelled call leaves the disk untouched.
        LicensingAccess.RequirePdfOrPrint();
        render ??= CfdiInvoicePdfRenderer.Render;
        if (batch.Result.WasCancelled) throw new OperationCanceledException();
        token.ThrowIfCancellationRequested();
        // The RFC that decides emitidos versus recibidos is resolved from the batch when none is
        // passed.
        rfc = OrganizedBatchPublisher.ResolveClassificationRfc(batch, rfc);
        var root = SubmissionStoragePath.Check(destination);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Elige una carpeta existente.");
        protectedFolder = SubmissionStoragePath.Check(protectedFolder ?? OrganizedOutputService.DefaultProtectedFolder);
        var rootNoTrailing = Path.TrimEndingDirectorySeparator(root);
        // The protected folder may not be the root or lie inside it; a separator is appended to
        // the trimmed root, so with root "D:\Salida" the folder "D:\Salida\Registro" is rejected
        // but "D:\SalidaX" is allowed.
        if (protectedFolder.Equals(root, StringComparison.OrdinalIgnoreCase) || protectedFolder.StartsWith(rootNoTrailing + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El registro protegido debe quedar fuera de la carpeta PDF visible.");
        Directory.CreateDirectory(protectedFolder);
        var folder = SubmissionStoragePath.Check(Path.Combine(root, "PDF"));
        // The path is checked again after creation, since the folder may not have existed at the
        // first check.
        Directory.CreateDirectory(folder); SubmissionStoragePath.Check(folder);
        var items = new List<PdfItem>(); var cancelled = false;
        // Grouping ignores UUID case, so variants that differ only in letter case give one PDF;
        // the first variant of each group is used.
        foreach (var group in batch.Variants.GroupBy(v => v.Uuid, StringComparer.OrdinalIgnoreCase))
        {
            if (token.IsCancellationRequested) { cancelled = true; break; }
            var variant = group.First();
            if (batch.IsConflicted(variant.Uuid)) { items.Add(new(variant.Uuid, "Error", "UUID con contenidos diferentes; no se elige una variante.")); continue; }
            var created = new List<string>();
            try
            {
                var d = variant.ReadDocument();
                var roles = new List<string>();
                // A document whose issuer and receiver both match the RFC gets two targets, one
                // under emitidos and one under recibidos; with no match it goes to sin clasificar.
                if (d.IssuerRfc == rfc) roles.Add("emitidos"); if (d.ReceiverRfc == rfc) roles.Add("recibidos"); if (roles.Count == 0) roles.Add("sin clasificar");
                var targets = roles.Select(role => SubmissionStoragePath.Check(Path.Combine(folder, role, Guid.Parse(variant.Uuid).ToString("D") + ".pdf"))).ToArray();
                // A target that already exists without a matching proof is never overwritten; its
                // UUID-formato-documentos.pdf sibling in the same folder is used instead.
                var approvedPaths = targets.Select(path => File.Exists(path) && !ProofMatches(path, variant.Sha256, protectedFolder) ? SubmissionStoragePath.Check(Path.Combine(Path.GetDirectoryName(path)!, Guid.Parse(variant.Uuid).ToString("D") + "-formato-documentos.pdf")) : path).ToArray();
                // Records whether any target was redirected, so the detail line can say the
                // earlier PDF was kept.
                var documentApprovedCopy = targets.Where((path, index) => !path.Equals(approvedPaths[index], StringComparison.OrdinalIgnoreCase)).Any();
                var existing = approvedPaths.Where(File.Exists).ToArray();
                // If even the sibling name holds an unverified PDF, the UUID is skipped and the
                // existing files are only listed.
                if (existing.Any(p => !ProofMatches(p, variant.Sha256, protectedFolder)))
                { items.Add(new(variant.Uuid, "Omitido", "PDF existente sin origen/hash comprobable; conservado, pendiente de conciliación. No se regenera encima.") { Paths = existing }); continue; }
                // Verified existing copies are listed with the new ones, so a partial failure
                // still reports every usable path.
                created.AddRange(existing);
                // When every path already exists with a matching proof, nothing is rendered, and
                // the status comes from the proof of the first path.
                if (existing.Length == approvedPaths.Length)
                { var proof = ReadProof(approvedPaths[0], protectedFolder); items.Add(new(variant.Uuid, proof.Limited ? "Limitado" : "Existente verificado", "XML SHA-256: " + variant.Sha256) { Paths = approvedPaths, PdfHash = proof.PdfHash, PathHashes = approvedPaths.ToDictionary(p => p, OrganizedBatchPublisher.FileHash) }); continue; }
                // Rendering happens only after ApprovedSource checks the XML again, and one
                // rendered byte array is reused for every missing target, so emitidos and
                // recibidos copies are identical.
                var source = ApprovedSource(variant); var limited = Limited(d);
                var pdf = render(source, token);
                var hash = Convert.ToHexString(SHA256.HashData(pdf));
                // Only missing paths are written; verified existing ones from the same UUID are
                // left as they are.
                foreach (var target in approvedPaths.Where(p => !File.Exists(p)))
                {
                    var dir = Path.GetDirectoryName(target)!; SubmissionStoragePath.Check(dir); Directory.CreateDirectory(dir); SubmissionStoragePath.Check(dir);
                    var temp = SubmissionStoragePath.Check(Path.Combine(dir, ".pdf-" + Guid.NewGuid().ToString("N") + ".tmp"));
                    var ownsTemp = false;
                    // ownsTemp is set as soon as the temp exists and cleared only after the move,
                    // so a failed write, a cancellation or a failed move deletes the temp, while a
                    // published PDF is kept. The proof is written only after the PDF is in place,
                    // so a proof always describes a file that exists.
                    try
                    { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { ownsTemp = true; stream.Write(pdf); stream.Flush(true); } token.ThrowIfCancellationRequested(); SubmissionStoragePath.Check(target); File.Move(temp, target, false); ownsTemp = false; created.Add(target); WriteProof(target, new(variant.Sha256, hash, limited, ApprovedLayout), protectedFolder); }
                    finally { if (ownsTemp) File.Delete(temp); }
                }
                // PdfHash is taken from the first listed path, which may be a verified existing
                // copy rather than one written now.
                items.Add(new(variant.Uuid, limited ? "Limitado" : "Generado", "XML SHA-256: " + variant.Sha256 + (documentApprovedCopy ? "; PDF previo conservado, formato Documentos guardado con nombre distinto." : "")) { Paths = created.ToArray(), PdfHash = OrganizedBatchPublisher.FileHash(created[0]), PathHashes = created.ToDictionary(p => p, OrganizedBatchPublisher.FileHash) });
            }
             catch (OperationCanceledException) { if (created.Count > 0) items.Add(new(variant.Uuid, "Error", "Cancelado con copias parciales conservadas.") { Paths = created.ToArray() }); cancelled = true; break; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { items.Add(new(variant.Uuid, "Error", "No se completó el PDF; copias ya publicadas: " + created.Count + ". " + ex.Message) { Paths = created.ToArray() }); }
            // Progress reports the number of items recorded so far, which includes skipped and
            // failed UUIDs.
            progress?.Invoke(items.Count);
        }
        string? combined = null;
        // Merging is skipped after a cancellation, and only "Generado" or "Limitado" items are
        // merged, so existing verified PDFs are left out.
        if (combine && !cancelled)
        {
            try { combined = Combine(folder, [.. items.Where(x=>x.Status is "Generado" or "Limitado")], token); }
            catch (OperationCanceledException) { cancelled = true; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { items.Add(new("", "Error", "PDF combinado no generado; individuales conservados: " + ex.Message)); }
        }
        string? report = null;
        // A new random file name is used for each run, so reports never replace one another.
        try { report = SubmissionStoragePath.Check(Path.Combine(protectedFolder, "Resultado-PDF-" + Guid.NewGuid().ToString("N") + ".cfpdfreport"));
            var lines = new List<string> { "Conversión local XML a PDF. Sin consulta SAT ni aprobación fiscal. Cancelada: " + cancelled, "PDF combinado de esta operación: " + (combined ?? "No generado"),
                $"CFDI únicos: {batch.Result.UniqueDocuments}. Rechazos/conflictos de entrada: {batch.Result.RejectedEntries}. No se reemplazan PDF existentes." };
            lines.AddRange(items.Select(item => item.Uuid + " | " + item.Status + " | " + item.Detail));
            // Input entries that were not imported are added to the report with the PDF results.
            lines.AddRange(batch.Outcomes.Where(x=>x.Status!="Importado").Select(item=>"Entrada | "+item.Status+" | "+item.Detail));
            DocumentaryBatchStore.SaveProtected(report, lines.ToArray()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or System.Security.SecurityException)
        { report = null; items.Add(new("", "Error", "No se pudo guardar el informe interno. Revisa la carpeta PDF.")); }
        // Report is null when saving failed; the error item added at that point explains why.
        return new(folder, items.AsReadOnly(), cancelled, report) { CombinedPath = combined, RejectedEntries = batch.Result.RejectedEntries };
    }
    /// <summary>
    /// Proofs are named by hashing the checked path after upper-casing it, so paths that differ
    /// only in case share one proof and the proof folder never shows the PDF names.
    /// </summary>
    private static string InternalProofPath(string pdfPath, string protectedFolder)
    {
        var path = SubmissionStoragePath.Check(pdfPath).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path)));
        return SubmissionStoragePath.Check(Path.Combine(protectedFolder, hash + ".cfpdfproof"));
    }
    private static PdfProof? ReadProof(string path, string protectedFolder)
    {
        var p = InternalProofPath(path, protectedFolder);
        // If a protected proof exists but cannot be read, null is returned without trying the
        // sidecar, so that PDF counts as unverified.
        if (File.Exists(p)) { try { return DocumentaryBatchStore.ReadProtected<PdfProof>(p, 4096); } catch (Exception ex) when (ex is InvalidDataException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or IOException) { return null; } }
        // Fallback to a JSON sidecar named after the PDF plus ".origen.json", read only up to 1024
        // bytes and accepted only if it parses.
        var sidecar = SubmissionStoragePath.Check(path + ".origen.json");
        if (!File.Exists(sidecar) || new FileInfo(sidecar).Length > 1024) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<PdfProof>(File.ReadAllBytes(sidecar)); } catch (System.Text.Json.JsonException) { return null; }
    }
    /// <summary>
    /// A proof matches only if XML hash and layout agree, its stored path (when present) is this
    /// path ignoring case, and the PDF on disk still has the recorded hash; a missing proof or an
    /// IO error gives false.
    /// </summary>
    internal static bool ProofMatches(string path, string xmlHash, string? protectedFolder = null)
    { try { var p = ReadProof(path, protectedFolder ?? OrganizedOutputService.DefaultProtectedFolder); return p?.XmlHash == xmlHash && p.Layout == ApprovedLayout && (p.PdfPath is null || p.PdfPath.Equals(SubmissionStoragePath.Check(path), StringComparison.OrdinalIgnoreCase)) && p.PdfHash == OrganizedBatchPublisher.FileHash(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } }
    /// <summary>
    /// The proof is saved with the PDF path filled in, written to a temp file and moved over any
    /// older proof; the finally removes the temp if the move did not happen.
    /// </summary>
    private static void WriteProof(string path, PdfProof proof, string protectedFolder) { var destination = InternalProofPath(path, protectedFolder); var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { DocumentaryBatchStore.SaveProtected(temp, proof with { PdfPath = SubmissionStoragePath.Check(path) }); SubmissionStoragePath.Check(destination); File.Move(temp, destination, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    private sealed record PdfProof(string XmlHash, string PdfHash, bool Limited, string? Layout = null, string? PdfPath = null);
    private static string? Combine(string folder, PdfItem[] items, CancellationToken token)
    {
        // With no new PDFs nothing is merged and no combined path is reported.
        if (items.Length == 0) return null;
        // The 300-item, 64 MB and 500-page limits are checked before the combined file is saved,
        // so going over any of them leaves only the individual PDFs.
        if (items.Length > 300) throw new InvalidOperationException("Máximo 300 comprobantes por PDF combinado; selecciona un lote menor.");
        var index = new MigraDocCore.DocumentObjectModel.Document();
        index.Styles["Normal"].Font.Name="Arial"; index.Styles["Normal"].Font.Size=MigraDocCore.DocumentObjectModel.Unit.FromPoint(9);
        var section = index.AddSection();
        section.PageSetup.PageFormat = MigraDocCore.DocumentObjectModel.PageFormat.Letter;
        section.AddParagraph("Índice de comprobantes - conversión local").Format.Font.Size=MigraDocCore.DocumentObjectModel.Unit.FromPoint(16);
        section.AddParagraph("Incluye sólo los PDF generados en esta operación, una vez por UUID. No incorpora archivos existentes ni certifica un periodo completo. Usa los marcadores del visor para navegar.");
        // The index page lists each merged UUID with its status in the order of the items.
        foreach (var item in items) section.AddParagraph(item.Uuid+" | "+item.Status);
        var indexRenderer = new MigraDocCore.Rendering.PdfDocumentRenderer(true) { Document = index }; indexRenderer.RenderDocument();
        // The index is rendered by MigraDocCore (PdfSharpCore) and reopened with PDFsharp, which merges the CFDI PDFs.
        var indexStream = new MemoryStream(); indexRenderer.PdfDocument.Save(indexStream, false); indexStream.Position = 0;
        var output = PdfSharp.Pdf.IO.PdfReader.Open(indexStream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var opened = new List<PdfSharp.Pdf.PdfDocument>();
        long totalBytes = 0;
        // Each file is read once and its hash compared with the PdfHash recorded at publication,
        // so a PDF changed since then stops the merge; only the first path of each item is used.
        try { foreach (var item in items) { token.ThrowIfCancellationRequested(); var source = SubmissionStoragePath.Check(item.Paths[0]); var info=new FileInfo(source); totalBytes += info.Length; if (totalBytes > 64*1024*1024) throw new InvalidOperationException("El combinado supera 64 MB; selecciona un lote menor."); var bytes = File.ReadAllBytes(source); if (Convert.ToHexString(SHA256.HashData(bytes)) != item.PdfHash) throw new IOException("Un PDF cambió antes de combinarlo."); var one = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes, writable:false), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import); opened.Add(one);
            // After the pages are appended, a bookmark named UUID and status points to the first
            // page of that CFDI.
            if (output.PageCount + one.PageCount > 500) throw new InvalidOperationException("El combinado supera 500 páginas; selecciona un lote menor."); var first = output.PageCount; foreach (PdfSharp.Pdf.PdfPage page in one.Pages) output.AddPage(page); output.Outlines.Add(item.Uuid+" | "+item.Status, output.Pages[first]); }
            // The combined file gets a random name and is written through a temp file and moved
            // without overwriting, in the same way as the individual PDFs.
            var path = SubmissionStoragePath.Check(Path.Combine(folder, "Comprobantes-" + Guid.NewGuid().ToString("N") + ".pdf")); var ownsTemp=false; var temp=path+".tmp"; try{ using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ ownsTemp=true; output.Save(stream,false); stream.Flush(true);} token.ThrowIfCancellationRequested(); SubmissionStoragePath.Check(path); File.Move(temp,path,false); ownsTemp=false; return path; } finally{ if(ownsTemp)File.Delete(temp);} }
        finally { foreach (var one in opened) one.Dispose(); output.Dispose(); }
    }
}
