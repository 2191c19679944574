/*
 * Publishes a documentary batch into RFC/year/month folders while keeping a protected recovery
 * record outside the visible output. PublishLocal sorts the input paths: a lone .cfoperacion
 * resumes a stored operation, a lone .cflote loads a stored batch, and anything else is read as
 * imported files. Publish validates the scope, licence, RFC and folder placement, then creates a
 * recovery plan. Execute walks the plan's parts in order and reuses verified earlier results. It
 * saves each new part to the recovery file before moving on, stops at the first cancellation or
 * failure, and totals the counters.
 */
using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class OrganizedOutputService
{
    internal static string DefaultProtectedFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ImportadorGeneral",
        "LotesDocumentales");

    /// <summary>
    /// Produces root/RFC/yyyy/MM; for example, year 2024 and month 3 give …\RFC\2024\03.
    /// </summary>
    internal static string MonthFolder(string root, string rfc, int year, int month) => SubmissionStoragePath.Check(
        Path.Combine(root, rfc, year.ToString("D4"), month.ToString("D2")));

    internal static OrganizedOutputResult PublishLocal(
        IEnumerable<string> paths,
        OutputScope scope,
        CancellationToken token = default,
        Action<int>? progress = null,
        string? protectedFolder = null)
    {
        token.ThrowIfCancellationRequested();
        string[] all = paths.ToArray();
        // The extension is lower-cased first, so ".CFLOTE" also counts as a recovery file.
        string[] recoveries = all.Where(p => Path.GetExtension(p).ToLowerInvariant() is ".cflote" or ".cfoperacion").ToArray();
        // A recovery file has to be the only path; mixing it with XML or ZIP inputs throws.
        if (recoveries.Length > 0 && all.Length != 1) throw new ArgumentException("Abre una operación o lote protegido por separado de XML y ZIP.");
        // Resuming ignores the scope and protectedFolder passed in; the plan's stored scope is
        // used instead.
        if (recoveries.Length == 1 && Path.GetExtension(recoveries[0]).Equals(".cfoperacion", StringComparison.OrdinalIgnoreCase)) return Resume(recoveries[0], token);
        DocumentaryBatch batch = recoveries.Length == 1 ? DocumentaryBatchStore.Load(recoveries[0])
            : ImporterBatchReader.Load(all, token, progress);
        return Publish(batch, scope, token, protectedFolder);
    }

    internal static OrganizedOutputResult Publish(
        DocumentaryBatch batch,
        OutputScope scope,
        CancellationToken token = default,
        string? protectedFolder = null,
        Action<OrganizedPublication>? afterPart = null)
    {
        // Reassigned so that every later comparison uses the normalised RFC and folder.
        scope = scope.Checked();
        token.ThrowIfCancellationRequested();
        LicensingAccess.RequireWork(scope.Rfc);
        if (batch.Result.WasCancelled) throw new OperationCanceledException(token);
        // Ordinal comparison works because scope.Rfc is already upper-cased by Checked.
        if (batch.DownloadCoverage is { } coverage && coverage.Rfc != scope.Rfc)
            throw new ArgumentException("El RFC de salida no corresponde al trabajo de origen.");
        protectedFolder = SubmissionStoragePath.Check(protectedFolder ?? DefaultProtectedFolder);
        // The separator is appended so that a sibling such as C:\Out2 is not treated as lying
        // inside C:\Out.
        if (protectedFolder.Equals(scope.BaseFolder, StringComparison.OrdinalIgnoreCase)
            || protectedFolder.StartsWith(Path.TrimEndingDirectorySeparator(scope.BaseFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El registro protegido debe quedar fuera de la carpeta base visible.");
        var (recoveryPath, plan) = LocalPublicationRecovery.Create(batch, scope, protectedFolder);
        // Execute reloads the batch from the plan's stored source, as Resume does, rather than
        // using the batch passed in.
        return Execute(recoveryPath, plan, DocumentaryBatchStore.Load(plan.SourceBatch), token, afterPart);
    }

    internal static OrganizedOutputResult Resume(string path, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        PublicationPlan plan = LocalPublicationRecovery.Read(path);
        LicensingAccess.RequireWork(plan.Scope.Rfc);
        return Execute(path, plan, DocumentaryBatchStore.Load(plan.SourceBatch), token, null);
    }

    private static OrganizedOutputResult Execute(string path, PublicationPlan plan, DocumentaryBatch batch,
        CancellationToken token, Action<OrganizedPublication>? afterPart = null)
    {
        var published = new List<OrganizedPublication>();
        bool interrupted = false;
        string? failure = null;
        // Per-part publisher data goes beside the recovery file.
        string recoveryFolder = Path.GetDirectoryName(path)!;
        for (int i = 0; i < plan.Parts.Length; i++)
        {
            // Cancellation is checked between parts only; parts already published stay in the
            // result.
            if (token.IsCancellationRequested) { interrupted = true; break; }
            // The licence is checked again before every part, not just at the start.
            LicensingAccess.RequireWork(plan.Scope.Rfc);
            PublicationPart part = plan.Parts[i];
            try
            {
                OrganizedPublication? previous = LocalPublicationRecovery.Previous(path, i);
                // A saved result for this index is reused only if it verifies against the part's
                // UUID count and the PDF setting. Otherwise the part is published again, with the
                // old result passed along.
                if (previous is not null && LocalPublicationRecovery.Verified(previous, part.Uuids.Length, plan.Scope.Pdf))
                {
                    published.Add(LocalPublicationRecovery.Reuse(previous));
                    continue;
                }
                DocumentaryBatch subset = LocalPublicationRecovery.Part(batch, part);
                string folder = MonthFolder(plan.Scope.BaseFolder, plan.Scope.Rfc, part.Year, part.Month);
                SubmissionStoragePath.Check(folder);
                Directory.CreateDirectory(folder);
                var publication = OrganizedBatchPublisher.Publish(
                    subset,
                    folder,
                    recoveryFolder,
                    token,
                    referenceRfc: plan.Scope.Rfc,
                    generatePdf: plan.Scope.Pdf,
                    previous: previous,
                    binding: PublicationIdentity.Expected(path, plan, i, subset));
                published.Add(publication);
                // Saved immediately so that a later Resume can skip this part; afterPart runs only
                // after the save.
                LocalPublicationRecovery.Save(path, i, publication);
                afterPart?.Invoke(publication);
                if (publication.WasCancelled || publication.Pdf?.Cancelled == true) { interrupted = true; break; }
                // A part error stops the loop, and the remaining parts are left for a later
                // resume.
                if (publication.Error is not null) { failure = publication.Error; break; }
            }
            catch (OperationCanceledException) { interrupted = true; break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException or ArgumentException or InvalidOperationException)
            { failure = ImporterFailure.Describe(ex); break; }
        }

        int planned = plan.Parts.Sum(p => p.Uuids.Length);
        // UUIDs are counted case-insensitively. For example, 120 distinct UUIDs with 100 planned
        // gives OutsideSelection = 20.
        int unique = batch.Variants.Select(v => v.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return new OrganizedOutputResult(plan.Scope.BaseFolder, published.AsReadOnly(), planned, unique - planned,
            batch.Result.RejectedEntries, plan.SourceBatch)
        {
            RecoveryPath = path,
            Interrupted = interrupted,
            Error = failure,
            TotalParts = plan.Parts.Length,
            ExactDuplicates = batch.Outcomes.Count(o => o.Status == "Duplicado"),
            EquivalentDuplicates = batch.Outcomes.Count(o => o.Status == "Duplicado equivalente")
        };
    }
}
