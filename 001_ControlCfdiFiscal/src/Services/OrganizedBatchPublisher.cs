using System.IO;
using System.Security.Cryptography;
using System.Xml;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class OrganizedBatchPublisher
{
    internal static OrganizedPublication Publish(
        DocumentaryBatch batch,
        string folder,
        string protectedFolder,
        CancellationToken cancellation = default,
        GeneralDownloadCoverage? coverage = null,
        Action<string, OrganizedPublication>? saveReceipt = null,
        Action<PublishedXml>? progress = null,
        string? referenceRfc = null,
        bool generatePdf = false,
        OrganizedPublication? previous = null,
        PublicationBinding? binding = null)
    {
        // The PDF licence check runs before anything is written, so an unlicensed PDF request
        // fails without side effects.
        if (generatePdf) LicensingAccess.RequirePdfOrPrint();
        if (coverage is not null) batch = batch.WithCoverage(coverage);
        var classificationRfc = ResolveClassificationRfc(batch, referenceRfc);
        if (referenceRfc is not null) LicensingAccess.RequireWork(referenceRfc);
        // A batch whose reading was cancelled is refused before any folder or protected file is
        // created.
        if (batch.Result.WasCancelled) throw new OperationCanceledException("El lote fue cancelado.");
        cancellation.ThrowIfCancellationRequested();
        var selected = SubmissionStoragePath.Check(folder);
        if (!Directory.Exists(selected)) throw new DirectoryNotFoundException("Elige una carpeta de destino existente.");
        var root = SubmissionStoragePath.Check(Path.Combine(selected, "xml importador", "todos xml"));
        var issued = SubmissionStoragePath.Check(Path.Combine(selected, "xml importador", "emitidos"));
        var received = SubmissionStoragePath.Check(Path.Combine(selected, "xml importador", "recibidos"));
        protectedFolder = SubmissionStoragePath.Check(protectedFolder);
        // On a retry, the previous publication is validated against this batch, folder, protected
        // folder, RFC and binding before anything new is written.
        if (previous is not null) PublicationIdentity.Validate(previous, batch, selected, protectedFolder, classificationRfc, binding);
        // The protected folder may be neither the selected folder nor inside it. The check ignores
        // case and a trailing separator, and the prefix test requires a separator after the
        // prefix. For example, C:\out\reg is rejected for C:\out, while C:\outreg is accepted.
        if (string.Equals(
            Path.TrimEndingDirectorySeparator(selected),
            Path.TrimEndingDirectorySeparator(protectedFolder),
            StringComparison.OrdinalIgnoreCase)
            || protectedFolder.StartsWith(Path.TrimEndingDirectorySeparator(selected) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El registro protegido debe quedar separado de la carpeta visible de XML.");
        Directory.CreateDirectory(protectedFolder);
        // This id links the .cflote, .cfintent, .cfmanifest and .cfpub files and the Excel name,
        // so a later retry can find all of them.
        var id = Guid.NewGuid().ToString("N");
        var protectedBatch = Path.Combine(protectedFolder, id + ".cflote");
        // The batch is stored before any publishing, so the originals survive whatever fails
        // later. The error messages below point the user to this copy.
        DocumentaryBatchStore.SaveNew(protectedBatch, batch);
        var intentPath = Path.Combine(protectedFolder, id + ".cfintent");
        // The intent is written outside the try, so even a crash during publishing leaves a record
        // of the target folders and the protected batch.
        DocumentaryBatchStore.SaveProtected(intentPath,
            new { Version = 1, Id = id, Folder = selected, Root = root, Issued = issued, Received = received,
            Classification = classificationRfc, Batch = protectedBatch, Started = DateTimeOffset.UtcNow });
        var xml = new List<PublishedXml>();
        string? excel = null;
        string? excelError = null;
        bool cancelled = false;
        var emitidos = new List<PublishedXml>();
        var recibidos = new List<PublishedXml>();
        int unclassified = 0;
        var recoveredVariants = new List<DocumentaryVariant>();
        var acceptedXml = new List<PublishedXml>();
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Each path is checked again after the directory is created, so the created location
            // is validated as well as the requested one.
            foreach (var target in new[] { root, issued, received })
            {
                SubmissionStoragePath.Check(target);
                Directory.CreateDirectory(target);
                SubmissionStoragePath.Check(target);
            }
            // Variants are grouped by UUID ignoring case, and only the first of each group is
            // published. Several variants of one UUID therefore yield a single file.
            foreach (var group in batch.Variants.GroupBy(v => v.Uuid, StringComparer.OrdinalIgnoreCase))
            {
                cancellation.ThrowIfCancellationRequested();
                if (referenceRfc is not null) LicensingAccess.RequireWork(referenceRfc);
                var first = group.First();
                // UUIDs the batch marks as conflicted are recorded with a status but never
                // written.
                if (batch.IsConflicted(first.Uuid))
                {
                    xml.Add(new PublishedXml(first.Uuid, first.Sha256,
                        "Conflicto en lote; no publicado"));
                    progress?.Invoke(xml[^1]);
                    continue;
                }
                var item = PublishXml(first, root, cancellation);
                xml.Add(item);
                // Any status starting with "Conflicto" skips verification and classification.
                // "Publicado" and both duplicate statuses continue.
                if (!item.Status.StartsWith("Conflicto", StringComparison.Ordinal))
                {
                    // The bytes read back come from disk, which for a duplicate is the
                    // pre-existing file. They must hash to item.Hash and carry the same UUID, or
                    // publishing stops with an IOException. Classification and Excel then use
                    // these on-disk bytes.
                    var copyBytes = File.ReadAllBytes(item.Path);
                    var recheck = new CfdiReader().Read(copyBytes);
                    if (Convert.ToHexString(SHA256.HashData(copyBytes)) != item.Hash || !recheck.Uuid.Equals(first.Uuid, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("El XML cambió durante la publicación; continúa después de revisar el destino.");
                    var acceptedVariant = new DocumentaryVariant(first.Source, copyBytes, recheck);
                    // With no classification RFC, both matches are false and the document is
                    // counted as unclassified. A document whose issuer and receiver are both the
                    // RFC is copied into both folders.
                    var issuedMatch = classificationRfc is not null && recheck.IssuerRfc.Equals(classificationRfc, StringComparison.OrdinalIgnoreCase);
                    var receiverMatch = classificationRfc is not null && recheck.ReceiverRfc.Equals(classificationRfc, StringComparison.OrdinalIgnoreCase);
                    PublishedXml? issuedItem = null;
                    PublishedXml? receivedItem = null;
                    if (issuedMatch) emitidos.Add(issuedItem = PublishXml(acceptedVariant, issued, cancellation));
                    if (receiverMatch) recibidos.Add(receivedItem = PublishXml(acceptedVariant, received, cancellation));
                    if (!issuedMatch && !receiverMatch) unclassified++;
                    // A missing copy (null) does not block acceptance; only a classified copy with
                    // a conflict status does.
                    if (issuedItem?.Status.StartsWith("Conflicto") != true && receivedItem?.Status.StartsWith("Conflicto") != true)
                    {
                        recoveredVariants.Add(acceptedVariant);
                        acceptedXml.Add(item);
                    }
                }
                progress?.Invoke(xml[^1]);
            }
            cancellation.ThrowIfCancellationRequested();
            var excelFolder = SubmissionStoragePath.Check(Path.Combine(selected, "Excel"));
            Directory.CreateDirectory(excelFolder);
            var requestedExcelPath = previous?.ExcelPath;
            var requestedExcelHash = previous?.ExcelSha256;
            // The previous workbook is reused only if it still exists, its hash is unchanged, and
            // the ordered UUID:hash pairs match exactly. For example, previous {A:h1, B:h2} and
            // current {B:h2, A:h1} match after ordering. If B now conflicts, the sets differ and a
            // new workbook is written.
            if (requestedExcelPath is not null && requestedExcelHash is not null && File.Exists(requestedExcelPath) && FileHash(requestedExcelPath) == requestedExcelHash
                && previous!.AcceptedXml.Select(x => x.Uuid + ":" + x.Hash).Order().SequenceEqual(acceptedXml.Select(x => x.Uuid + ":" + x.Hash).Order()))
            {
                excel = requestedExcelPath;
            }
            else
            {
                // A local timestamp plus the id keeps the workbook name unique per publication.
                var excelPath = Path.Combine(excelFolder,
                    "CFDI-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + id + ".xlsx");
                var excelTemp = excelPath + ".tmp";
                bool ownsTemp = false;
                try
                {
                    SubmissionStoragePath.Check(excelTemp);
                    // CreateNew fails if the temp file already exists. ownsTemp is set only after
                    // opening, so the finally block never deletes a file it did not create.
                    using (var stream = new FileStream(excelTemp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        ownsTemp = true;
                        var closing = new[] { new ImportOutcome("Entrega " + id, "Selección documental", "Este libro corresponde al lote protegido de esta entrega, no a todos los XML existentes en la carpeta destino. Revisar conflictos y rechazos.", "") }
                            .Concat(xml.Select(p => new ImportOutcome(p.Uuid + ".xml", "Publicación XML", p.Status, p.Hash)))
                            .Concat(emitidos.Select(p => new ImportOutcome("emitidos/" + p.Uuid + ".xml", "Clasificación XML", p.Status, p.Hash)))
                            .Concat(recibidos.Select(p => new ImportOutcome("recibidos/" + p.Uuid + ".xml", "Clasificación XML", p.Status, p.Hash)))
                            .Append(new ImportOutcome("Clasificación por RFC", "Organización", classificationRfc is null
                                ? "Sin RFC: XML conservados sólo en todos xml." : $"RFC de clasificación: {classificationRfc}. Sin coincidencia: {unclassified}. Las copias clasificadas no se suman de nuevo.", ""));
                        // The workbook batch holds only the recovered variants, with no conflicts
                        // and a not-cancelled result. It is not an inventory of the whole
                        // destination folder.
                        var selectedBatch = new DocumentaryBatch(recoveredVariants, batch.Outcomes.ToList(),
                            new XmlBatchResult(batch.Result.SourceFiles, batch.Result.EntriesReviewed, false),
                            batch.Result.RejectedEntries, Array.Empty<DocumentaryConflict>(), batch.DownloadCoverage);
                        new GeneralExcelConverter().Export(selectedBatch, stream, GeneralExcelFormat.Complete, coverage, closing, classificationRfc);
                        stream.Flush(flushToDisk: true);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    if (referenceRfc is not null) LicensingAccess.RequireWork(referenceRfc);
                    SubmissionStoragePath.Check(excelPath);
                    // With overwrite false, an existing workbook is never replaced. Clearing
                    // ownsTemp after the move keeps the finally block from deleting the published
                    // file.
                    File.Move(excelTemp, excelPath, overwrite: false);
                    ownsTemp = false;
                    excel = excelPath;
                }
                finally { if (ownsTemp) File.Delete(excelTemp); }
            }
        }
        catch (OperationCanceledException) { cancelled = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // File-system failures in XML or Excel publishing become the error text instead of
            // propagating.
            excelError = ImporterFailure.Describe(ex) + " Originales conservados en el lote protegido.";
        }
        var result = new OrganizedPublication(selected, excel, protectedBatch, xml.AsReadOnly(), excelError, cancelled)
        {
            IntentPath = intentPath,
            XmlFolder = root,
            IssuedFolder = issued,
            ReceivedFolder = received,
            ClassificationRfc = classificationRfc,
            Binding = binding,
            IssuedXml = emitidos.AsReadOnly(),
            ReceivedXml = recibidos.AsReadOnly(),
            UnclassifiedXml = unclassified,
            AcceptedXml = acceptedXml.AsReadOnly(),
            ExcelSha256 = excel is null ? null : FileHash(excel)
        };
        // PDFs are produced only when a workbook exists and the run was not cancelled. PDF
        // failures are appended to Error, and XML and Excel are kept.
        if (generatePdf && excel is not null && !cancelled)
        {
            try
            {
                var selectedBatch = new DocumentaryBatch(recoveredVariants, batch.Outcomes.ToList(),
                    new XmlBatchResult(batch.Result.SourceFiles, batch.Result.EntriesReviewed, false),
                    batch.Result.RejectedEntries, Array.Empty<DocumentaryConflict>(), batch.DownloadCoverage);
                result = result with
                {
                    Pdf = CfdiPdfPublisher.Publish(selectedBatch, selected, classificationRfc, cancellation,
                        protectedFolder: protectedFolder)
                };
            }
            catch (OperationCanceledException) { result = result with { WasCancelled = true }; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException or System.Security.SecurityException)
            { result = result with { Error = result.Error + " XML y Excel conservados; no se completó la salida PDF. Reintenta desde el lote." }; }
        }
        // The manifest is written only when a workbook exists. It pairs each accepted source with
        // its PDF items by UUID and lists every conflict status as an omission.
        if (excel is not null)
        {
            try
            {
                var manifestPath = SubmissionStoragePath.Check(Path.Combine(protectedFolder, id + ".cfmanifest"));
                DocumentaryBatchStore.SaveProtected(manifestPath, new
                {
                    Version = 1,
                    ExcelPath = excel,
                    ExcelSha256 = result.ExcelSha256,
                    Sources = acceptedXml.Select(x => new
                    {
                        x.Uuid, x.Path, x.Hash, x.SourceHash,
                        Pdf = result.Pdf?.Items.Where(p => p.Uuid.Equals(x.Uuid, StringComparison.OrdinalIgnoreCase))
                            .Select(p => new { p.Status, p.Paths, p.PdfHash, p.PathHashes })
                    }),
                    Omissions = result.AllXml.Where(x => x.Status.StartsWith("Conflicto")).Select(x => new { x.Uuid, x.Path, x.Hash, x.SourceHash, x.Status }),
                    Limits = "Fuentes aceptadas de esta parte; originales y variantes conservados. Vigencia y cancelación sin confirmar."
                });
                // The manifest hash is taken from the saved file, so it reflects the bytes as
                // written.
                result = result with { ManifestPath = manifestPath, ManifestSha256 = FileHash(manifestPath) };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException or System.Security.SecurityException)
            {
                result = result with { Error = result.Error + " No se completó el manifiesto de coherencia. " + ImporterFailure.Describe(ex) };
            }
        }
        // A receipt is attempted on every path that reaches here, including cancelled and failed
        // runs.
        var receiptPath = Path.Combine(protectedFolder, id + ".cfpub");
        try
        {
            var receipt = result with { ReceiptPath = receiptPath };
            // A supplied saveReceipt callback replaces the default protected storage of the
            // receipt.
            if (saveReceipt is null) DocumentaryBatchStore.SaveProtected(receiptPath, receipt);
            else saveReceipt(receiptPath, receipt);
            result = receipt;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or System.Security.SecurityException)
        {
            // On receipt failure, Error is rebuilt from excelError alone, replacing any PDF or
            // manifest text appended earlier. ReceiptPath stays unset.
            result = result with { Error = (excelError is null ? "" : excelError + " ")
                + "No se pudo guardar el recibo final. La intención y el lote protegido están conservados; revisa las salidas y reintenta desde ese lote." };
        }
        return result;
    }

    internal static string? ResolveClassificationRfc(DocumentaryBatch batch, string? referenceRfc)
    {
        var explicitRfc = string.IsNullOrWhiteSpace(referenceRfc) ? null : referenceRfc.Trim().ToUpperInvariant();
        if (explicitRfc is not null) SatDownloadQuery.ValidateRfc(explicitRfc);
        var coverageRfc = batch.DownloadCoverage?.Rfc;
        if (coverageRfc is not null && explicitRfc is not null && coverageRfc != explicitRfc)
            throw new ArgumentException("El RFC indicado no coincide con el RFC del lote SAT. Usa la carpeta de ese contribuyente.");
        return coverageRfc ?? explicitRfc;
    }

    /// <summary>
    /// Writes one XML file named by UUID through a temp file and a non-overwriting move. A file
    /// already at the target is hashed and reported instead of replaced.
    /// </summary>
    private static PublishedXml PublishXml(DocumentaryVariant variant, string directory, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only the hyphenated "D" form is accepted, and the file name uses the parsed Guid's
        // lowercase form. So an upper-case UUID still maps to one lowercase file name.
        if (!Guid.TryParseExact(variant.Uuid, "D", out var parsedUuid))
            throw new InvalidDataException("UUID inválido para publicar.");
        var target = SubmissionStoragePath.Check(Path.Combine(directory, parsedUuid.ToString("D") + ".xml"));
        // Describes the file already at the target: an oversize file is kept with an empty hash,
        // and otherwise its hash decides between an identical duplicate and a conflict.
        PublishedXml Existing()
        {
            SubmissionStoragePath.Check(target);
            using var read = new FileStream(target, FileMode.Open, FileAccess.Read,
                FileShare.Read);
            if (read.Length > CfdiReader.MaxFileBytes)
                return new PublishedXml(variant.Uuid, "",
                    "Conflicto en destino; archivo fuera de límite conservado")
                { Path = target, SourceHash = variant.Sha256 };
            var existingBytes = new byte[(int)read.Length];
            read.ReadExactly(existingBytes);
            var existingHash = Convert.ToHexString(SHA256.HashData(existingBytes));
            // If the hashes differ, an equivalence check can still downgrade the conflict to an
            // equivalent duplicate. XML or format errors leave it a conflict.
            var message = existingHash == variant.Sha256 ? "Duplicado idéntico" : "Conflicto en destino; conservado";
            if (existingHash != variant.Sha256)
                try
                {
                    if (ImporterXmlIdentity.Equivalent(existingBytes, variant.CopyXml()))
                        message = "Duplicado equivalente";
                }
                catch (Exception ex) when (ex is XmlException or FormatException) { }
            return new PublishedXml(variant.Uuid, existingHash, message)
            { Path = target, SourceHash = variant.Sha256 };
        }
        if (File.Exists(target)) return Existing();
        // The dot-prefixed random temp name sits in the same directory as the target, so the
        // following move stays within one folder.
        var temp = SubmissionStoragePath.Check(Path.Combine(directory,
            ".cfdi-" + Guid.NewGuid().ToString("N") + ".tmp"));
        bool ownsTemp = false;
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                ownsTemp = true;
                stream.Write(variant.CopyXml());
                stream.Flush(flushToDisk: true);
            }
            cancellation.ThrowIfCancellationRequested();
            SubmissionStoragePath.Check(target);
            try
            {
                File.Move(temp, target, overwrite: false);
                ownsTemp = false;
                return new PublishedXml(variant.Uuid, variant.Sha256, "Publicado")
                { Path = target, SourceHash = variant.Sha256 };
            }
            catch (IOException) when (File.Exists(target)) { return Existing(); }
        }
        finally { if (ownsTemp) File.Delete(temp); }
    }

    /// <summary>
    /// Returns an upper-case hex SHA-256, the same format as the other hashes compared with == in
    /// this class. Opening with ReadWrite and Delete sharing does not block other users of the
    /// file.
    /// </summary>
    internal static string FileHash(string path)
    {
        SubmissionStoragePath.Check(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
