/*
 * Exports the CFDI packages downloaded for one stored SAT job, either as a single Excel workbook
 * or as organized output folders. Both export paths first read availability from the submission,
 * verification and package progress and refuse to continue when export is not possible. They then
 * call LoadBatch, which walks each CFDI query's saved packages, checks and inspects each ZIP,
 * hands its XML entries to the batch loader and records a coverage row for every skipped or
 * processed query and package. ExportNew writes to a uniquely named temporary file and moves it
 * into place, while ExportOrganized checks disk space, publishes, and on success marks earlier
 * workbooks as superseded.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;

internal sealed record GeneralSatExcelResult(
    string Path,
    GeneralConversionResult Conversion,
    int CoverageRows)
{
    /// <summary>
    /// The fixed text keeps the destination path out of this record's string form.
    /// </summary>
    public override string ToString() =>
        "Reporte de XML emitidos y recibidos (ruta omitida)";
}

internal sealed class GeneralSatExcelCoordinator(
    GeneralSatJobStore store,
    string jobId)
{
    /// <summary>
    /// All three coordinators share one store and job id: submissions supplies query leases,
    /// tracking supplies verification state and package IDs, and packages supplies the saved
    /// archives.
    /// </summary>
    private readonly GeneralSatSubmissionCoordinator submissions =
        new(store, jobId);
    private readonly GeneralSatVerificationCoordinator tracking =
        new(store, jobId, null, null);
    private readonly GeneralSatPackageCoordinator packages =
        new(store, jobId, null);

    internal GeneralSatExcelResult ExportNew(
        string destination,
        GeneralExcelFormat format = GeneralExcelFormat.Summary,
        CancellationToken cancellation = default,
        Action<int>? progress = null)
    {
        // Cancellation is checked before any store or disk reads happen.
        cancellation.ThrowIfCancellationRequested();
        // Availability is checked before the destination, so a job that cannot export fails with
        // its own next-step message.
        var availability = EnsureAvailable();
        if (!Enum.IsDefined(format))
            throw new ArgumentException("Formato Excel desconocido.");
        var destinationPath = SubmissionStoragePath.Check(destination);
        if (!Path.GetExtension(destinationPath).Equals(
            ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("El destino debe ser .xlsx.");
        }
        // An existing file or folder at the destination is rejected, so an existing workbook is
        // never overwritten.
        if (File.Exists(destinationPath) ||
            Directory.Exists(destinationPath))
        {
            throw new IOException("El Excel ya existe; elige otro nombre.");
        }
        var containingFolder = Path.GetDirectoryName(destinationPath);
        if (!Directory.Exists(containingFolder))
            throw new DirectoryNotFoundException(
                "La carpeta de salida no existe.");
        var (batch, coverage) = LoadBatch(cancellation, progress);
        EnsureAcceptedXml(batch, availability);
        // The temporary file sits next to the destination with a 32-hex-digit GUID suffix, so the
        // final Move stays within the same folder.
        var temporary = destinationPath + "." +
            Guid.NewGuid().ToString("N") + ".partial";
        // This flag becomes true only after CreateNew succeeds, so the finally block never deletes
        // a file this call did not create.
        var ownsTemp = false;
        try
        {
            GeneralConversionResult exported;
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                ownsTemp = true;
                new GeneralExcelConverter().Export(
                    batch, stream, format, coverage, null, null);
                exported = batch.Result;
                // The flush to disk comes after the cancellation check and before the move, so the
                // final name only ever points to fully written content.
                cancellation.ThrowIfCancellationRequested();
                stream.Flush(flushToDisk: true);
            }
            cancellation.ThrowIfCancellationRequested();
            // The destination path is checked again just before the move, because time has passed
            // since the first check.
            SubmissionStoragePath.Check(destinationPath);
            // With overwrite false, a file that appeared meanwhile makes Move throw, and the
            // finally block then deletes the temporary file.
            File.Move(temporary, destinationPath, overwrite: false);
            // Cleared once the temporary file has become the destination, so the finally block
            // leaves the published file alone.
            ownsTemp = false;
            return new GeneralSatExcelResult(
                destinationPath, exported, coverage.Rows.Count);
        }
        finally
        {
            if (ownsTemp && File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal OrganizedOutputResult ExportOrganized(
        string baseFolder,
        CancellationToken cancellation = default,
        bool generatePdf = false,
        string? protectedFolder = null)
    {
        var availability = EnsureAvailable();
        var (batch, coverage) = LoadBatch(cancellation, null);
        EnsureAcceptedXml(batch, availability);
        // Variants are reduced to one per UUID, ignoring case and keeping the first, so the disk
        // estimate does not count duplicates twice.
        var viableVariants = batch.Variants.GroupBy(
                v => v.Uuid, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToArray();
        var diskProblem = SatDiskSpace.Check(
            baseFolder,
            protectedFolder ?? OrganizedOutputService.DefaultProtectedFolder,
            viableVariants.Sum(v => (long)v.CopyXml().Length),
            viableVariants.Length,
            generatePdf,
            null);
        // A non-null message from the disk check stops the export before anything is published.
        if (diskProblem != null) throw new InvalidOperationException(diskProblem);
        var job = store.Open(jobId);
        // The output scope uses the first query's RFC and the job's date range, each converted to
        // midnight.
        var result = OrganizedOutputService.Publish(
            batch.WithCoverage(coverage),
            new OutputScope(
                job.Queries[0].RequesterRfc,
                job.RequestedFrom.ToDateTime(TimeOnly.MinValue),
                job.RequestedThrough.ToDateTime(TimeOnly.MinValue),
                baseFolder, generatePdf),
            cancellation, protectedFolder, null);
        // Supersede runs only when publication was neither cancelled nor failed.
        if (!result.WasCancelled && result.Error == null)
        {
            // Publication counts as verified only when no review is needed, a recovery path
            // exists, and recovery verification passes for the requester RFC.
            var verified = !result.NeedsReview && result.RecoveryPath != null &&
                LocalPublicationRecovery.PublicationVerified(
                    result.RecoveryPath, job.Queries[0].RequesterRfc);
            // Only deliveries that finished without an error or cancellation pass their Excel
            // paths on.
            SatExcelSupersede.Apply(
                result.Deliveries.Where(d =>
                    d.Error == null && !d.WasCancelled)
                    .Select(d => d.ExcelPath),
                null, verified);
        }
        return result;
    }

    internal SatExportAvailability ReadAvailability() =>
        Availability(
            submissions.ReadProgress(),
            tracking.ReadProgress(),
            packages.ReadProgress());

    /// <summary>
    /// Only CFDI-content entries are counted. The arguments are, in order: total checks, requests
    /// not yet attempted, checks still pending (ready, waiting or retry later), empty checks, saved
    /// packages, packages with an ID that are not yet saved, the sum of reported CFDI counts, and
    /// the number of checks that reported a count. For example, checks reporting 3, null and 5 give
    /// a sum of 8 from 2 reports.
    /// </summary>
    internal static SatExportAvailability Availability(
        IReadOnlyList<GeneralSatRequestProgress> allRequests,
        IReadOnlyList<GeneralSatTrackingProgress> allChecks,
        IReadOnlyList<GeneralSatPackageProgress> allFiles)
    {
        var requests = allRequests.Where(
            r => r.Content == SatDownloadContent.Cfdi).ToArray();
        var checks = allChecks.Where(
            r => r.Content == SatDownloadContent.Cfdi).ToArray();
        var files = allFiles.Where(
            r => r.Content == SatDownloadContent.Cfdi).ToArray();
        return new SatExportAvailability(
            checks.Length,
            requests.Count(r =>
                r.State == GeneralSatRequestState.NotAttempted),
            checks.Count(r => r.State is GeneralSatTrackingState.ReadyToCheck
                or GeneralSatTrackingState.Waiting
                or GeneralSatTrackingState.RetryLater),
            checks.Count(r =>
                r.State == GeneralSatTrackingState.Empty),
            files.Count(r =>
                r.State == GeneralSatPackageState.Saved),
            files.Count(r => r.PackageId != null &&
                r.State != GeneralSatPackageState.Saved),
            checks.Where(r => r.CfdiCount != null)
                .Sum(r => r.CfdiCount!.Value),
            checks.Count(r => r.CfdiCount != null));
    }

    private SatExportAvailability EnsureAvailable()
    {
        var availability = ReadAvailability();
        // The error message joins the summary and the suggested next action on two lines.
        if (!availability.CanExport)
            throw new InvalidOperationException(
                availability.Summary + "\n" + availability.NextAction);
        return availability;
    }

    private static void EnsureAcceptedXml(
        DocumentaryBatch batch, SatExportAvailability availability)
    {
        // This throws only when packages are saved but no variant was accepted; when no packages
        // are saved, an empty batch passes.
        if (availability.SavedPackages > 0 &&
            batch.Variants.Count == 0)
        {
            throw new InvalidOperationException(
 $"Hay {availability.SavedPackages} paquetes locales, pero ningún CFDI fue aceptado; " +
 $"{batch.Result.RejectedEntries} entradas rechazadas. Revisa los ZIP y sus incidencias. " +
 "No se publicará un Excel vacío como descarga.");
        }
    }

    /// <summary>
    /// Builds the documentary batch for every CFDI query in the job together with the coverage
    /// table that explains what was and was not imported.
    /// </summary>
    internal (DocumentaryBatch Batch, GeneralDownloadCoverage Coverage)
        LoadBatch(CancellationToken cancellation, Action<int>? progress = null)
    {
        var job = store.Open(jobId);
        var rows = new List<GeneralDownloadCoverageRow>();
        var observations = new List<SatMetadataObservation>();
        // The coverage object holds read-only views over rows and observations, so rows added
        // later through the local Coverage function appear in it.
        var coverage = new GeneralDownloadCoverage(
            job.Queries[0].RequesterRfc, rows.AsReadOnly(),
            observations.AsReadOnly());
        // Set to each query just before its ZIP entries are accepted, so AuthorityProblem checks
        // every document against the query it came from.
        SatDownloadQuery? selected = null;
        void Coverage(SatDownloadQuery q, string? id, string state,
            string detail)
        {
            // The table is capped at 5,000 rows; adding a row beyond that throws and aborts the
            // whole load.
            if (rows.Count >= 5_000)
                throw new InvalidDataException("La cobertura supera 5,000 filas; reduce el periodo.");
            rows.Add(new(q.CriteriaHash, q.Direction.ToString(),
                q.Content == SatDownloadContent.Cfdi ? "XML" : "Metadata",
                q.Interval.Start, q.Interval.End, id, state, detail));
        }

        // Returns a rejection reason, or null to accept. For Emitidos queries the issuer RFC must
        // match the requester exactly and case-sensitively; otherwise the receiver RFC must. A
        // folio restricts the UUID, compared ignoring case, and both ends of the interval are
        // inclusive.
        string? AuthorityProblem(CfdiDocument d)
        {
            var q = selected ?? throw new InvalidOperationException(
                "No hay una consulta capturada.");
            if (!string.Equals(
                q.Direction == SatDownloadDirection.Emitidos
                    ? d.IssuerRfc : d.ReceiverRfc,
                q.RequesterRfc, StringComparison.Ordinal))
                return "El RFC del XML no corresponde al sentido solicitado; " +
                    "se conserva el ZIP para revisión.";
            if (q.Folio != null && !d.Uuid.Equals(
                q.Folio, StringComparison.OrdinalIgnoreCase))
                return "El XML del paquete selectivo no corresponde al folio " +
                    "solicitado; se conserva el ZIP para revisión.";
            if (d.IssuedAt < q.Interval.Start || d.IssuedAt > q.Interval.End)
                return "La fecha de emisión queda fuera del intervalo de esta " +
                    "consulta; se conserva el ZIP para revisión.";
            return null;
        }
        // The loader calls this callback with accept and report functions, and uses
        // AuthorityProblem to validate each document it parses.
        var batch = new DocumentaryBatchLoader().LoadCaptured((accept, report) =>
        {
            // These counters span all queries, so the entry and size limits apply to the whole
            // report, not to each package separately.
            var sourceFiles = 0;
            var entriesReviewed = 0;
            var expandedBytes = 0L;
            foreach (var query in job.Queries)
            {
                cancellation.ThrowIfCancellationRequested();
                // Non-CFDI queries are skipped without adding a coverage row.
                if (query.Content != SatDownloadContent.Cfdi) continue;
                // A null lease means the query is busy; a lease that is obtained is released at
                // the end of this iteration.
                using var lease = submissions.TryLease(query);
                if (lease == null)
                {
                    Coverage(query, null, "En uso",
                        "Consulta ocupada; no se incluyó en este reporte.");
                    continue;
                }
                var (_, history, tracking) = this.tracking.Read(query);
                // Packages are read only when tracking reports them available and a history
                // exists; any other state produces one coverage row for the query.
                if (tracking.State != GeneralSatTrackingState.PackagesAvailable ||
                    history == null)
                {
                    var state = tracking.State == GeneralSatTrackingState.Empty
                        ? "Sin comprobantes informados"
                        : "Pendiente de revisión o verificación";
                    Coverage(query, null, state,
                        "No se importaron paquetes de esta consulta; " +
                        "no implica cobertura completa.");
                    continue;
                }
                foreach (var packageId in tracking.PackageIds)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Unsaved packages get their own coverage row and are not counted as source
                    // files.
                    var file = packages.ReadPackage(
                        query, history, packageId);
                    if (file.State != GeneralSatPackageState.Saved)
                    {
                        Coverage(query, packageId,
                            "No disponible para importar",
                            "Paquete pendiente, sin confirmar o dañado; " +
                            "no se incluyó.");
                        continue;
                    }
                    if (query.Content == SatDownloadContent.Cfdi)
                        sourceFiles++;
                    var prefix = query.CriteriaHash + " / " + packageId;
                    byte[]? archive = null;
                    try
                    {
                        archive = packages.ReadVerifiedArchive(
                            query, history, packageId);
                        var summary = PackageArchiveInspector.Inspect(
                            archive, cancellation);
                        // The limits are written as subtractions from the remaining budget. For
                        // example, with 19,500 entries already reviewed, a package with 600
                        // entries exceeds the remaining 500 and is skipped whole.
                        if (summary.XmlFiles + summary.OtherFiles >
                                20_000 - entriesReviewed
                            || summary.ExpandedBytes >
                                536_870_912L - expandedBytes)
                        {
                            report(new ImportOutcome(prefix, "Límite",
                                    "Paquete no procesado: límite conjunto de 20,000 entradas o 512 MiB descomprimidos; salida pendiente de revisión.",
                                    string.Empty));
                            Coverage(query, packageId, "Límite local",
                                "ZIP conservado; no procesado en este Excel.");
                            continue;
                        }
                        // The package's expanded size is reserved here, while entries are counted
                        // one by one as they are processed below.
                        expandedBytes += summary.ExpandedBytes;
                        using var source = new MemoryStream(
                            archive, writable: false);
                        using var archiveReader = new ZipArchive(
                            source, ZipArchiveMode.Read);
                        selected = query;
                        // Directory entries are skipped and do not count toward entriesReviewed.
                        foreach (var entry in archiveReader.Entries.Where(
                            e => !e.FullName.EndsWith('/')))
                        {
                            cancellation.ThrowIfCancellationRequested();
                            var entryName = prefix + " :: " + entry.FullName;
                            if (!entry.Name.EndsWith(
                                ".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                report(new ImportOutcome(entryName,
                                        "No importado",
                                        "La entrada no es XML en un paquete " +
                                        "solicitado como CFDI; revisar el " +
                                        "original.",
                                        string.Empty));
                            }
                            else
                            {
                                using var xmlStream = entry.Open();
                                // The checked cast throws OverflowException for an entry larger
                                // than int.MaxValue instead of truncating its length.
                                var content = new byte[
                                    checked((int)entry.Length)];
                                try
                                {
                                    // ReadExactly throws EndOfStreamException, an IOException, if
                                    // the entry yields fewer bytes than its declared length; the
                                    // catch below handles it.
                                    xmlStream.ReadExactly(content);
                                    accept(entryName, content);
                                }
                                finally
                                {
                                    // The buffer is zeroed after accept returns, so accept must
                                    // copy whatever it needs to keep.
                                    CryptographicOperations.ZeroMemory(
                                        content);
                                }
                            }
                            // Non-XML entries are reported but still count as reviewed and toward
                            // progress.
                            entriesReviewed++;
                            progress?.Invoke(entriesReviewed);
                        }
                        Coverage(query, packageId, "Paquete procesado",
                            "Ver Instrucciones: puede incluir duplicados, " +
                            "conflictos, rechazos o límites de CFDI. No " +
                            "acredita vigencia SAT.");
                    }
                    catch (Exception ex) when (
                        ex is IOException or InvalidDataException
                        or UnauthorizedAccessException or CryptographicException)
                    {
                        report(new ImportOutcome(prefix, "No importado",
                                "No se confirmó la integridad o lectura del " +
                                "paquete; se conserva para revisión.",
                                string.Empty));
                        Coverage(query, packageId, "Incidencia de lectura",
                            "Revisar el ZIP original; no se considera " +
                            "importación completa.");
                    }
                    finally
                    {
                        // The verified archive bytes are zeroed on every path, including skips and
                        // failures.
                        if (archive != null)
                            CryptographicOperations.ZeroMemory(archive);
                    }
                }
            }
            cancellation.ThrowIfCancellationRequested();
            return new XmlBatchResult(sourceFiles, entriesReviewed, false);
        }, AuthorityProblem, true);
        // Both the batch with coverage attached and the coverage itself are returned, since
        // ExportNew passes coverage to the converter separately.
        return (batch.WithCoverage(coverage), coverage);
    }
}
