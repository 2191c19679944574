/*
 * Guards and wires the desktop download runs. A lock file per requester and month keeps two runs
 * off the same month. The signing credential is opened from certificate and key files, and both
 * buffers are wiped afterwards. RunCycleAsync, RunAsync and RecoverPackageAsync follow the same
 * order: open the job, take the locks, recheck the certificate against the job's requester, build
 * four clients from separate handlers, wrap them in one authenticated transport, hand off to a
 * workflow or coordinator, and dispose the transport in finally. RunAsync adds follow-up cycles
 * and an optional Excel or organized export once the last cycle has finished locally.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class SatDesktopDownload
{
    /// <summary>
    /// Opens one exclusive lock file for each distinct start month among the job's queries and
    /// returns them all as one disposable lease. The requester comes from the first query only, so
    /// Queries must not be empty. Months are sorted before opening, so runs that share months
    /// request them in the same order. Example: queries starting in months 3, 1 and 3 of one year
    /// give two locks, taken for month 1 and then month 3.
    /// </summary>
    internal static IDisposable AcquireRunLocks(GeneralSatJobStore store, GeneralSatSavedJob job)
    {
        var root = SubmissionStoragePath.Check(Path.Combine(store.SharedRoot, "ActiveRuns"));
        Directory.CreateDirectory(root);
        var requester = job.Queries[0].RequesterRfc;
        var months = job.Queries.Select(q => (q.Interval.Start.Year, q.Interval.Start.Month)).Distinct().Order().ToArray();
        var files = new List<FileStream>();
        try
        {
            foreach (var (year, month) in months)
            {
                // The name is the hex SHA-256 of the requester, a newline and the zero-padded
                // year-month, so a given requester and month always map to the same 64-character
                // file name without the raw identifier appearing in it.
                var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{requester}\n{year:0000}-{month:00}")));
                // FileShare.None makes this open throw IOException while another holder has the
                // same file open. The stream stays open for the life of the lease, and that open
                // stream is what holds the lock.
                files.Add(new(SubmissionStoragePath.Check(Path.Combine(root, scope + ".lock")), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            return new RunLease(files);
        }
        catch (IOException)
        {
            // Locks already taken are closed before the error is reported, so a partial
            // acquisition leaves nothing held.
            foreach (var file in files) file.Dispose();
            throw new InvalidOperationException("Hay otra descarga activa para este RFC y mes. Espera a que termine y actualiza el trabajo.");
        }
        catch { foreach (var file in files) file.Dispose(); throw; }
    }
    /// <summary>
    /// Owns the open lock streams; disposing it closes every one of them and frees those months for
    /// another run.
    /// </summary>
    private sealed class RunLease(List<FileStream> files) : IDisposable
    {
#pragma warning disable IDE0060
        public void Dispose() { foreach (var file in files) file.Dispose(); }
#pragma warning restore IDE0060
    }

    /// <summary>
    /// Checks the paths and extensions, then reads the certificate and confirms it matches rfc and
    /// passes CheckCandidate before the key file is even read. The credential is then loaded with
    /// the password characters exposed only inside TransientPassword.Use. Format, cryptographic and
    /// argument errors are all reported with one message covering password, validity, matching and
    /// format.
    /// </summary>
    internal static LocalRsaCredential OpenCredential(string certificatePath, string keyPath, string rfc, System.Security.SecureString password, DateTimeOffset now)
    {
        // Declared outside the try so the finally block can zero whichever buffers were read,
        // whether loading succeeded or threw.
        byte[]? certificate = null, key = null;
        try
        {
            certificatePath = BatchLocalInputPath.Check(certificatePath);
            keyPath = BatchLocalInputPath.Check(keyPath);
            if (!Path.GetExtension(certificatePath).Equals(".cer", StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(keyPath).Equals(".key", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Selecciona el certificado .cer y la llave cifrada .key de tu e.firma.");
            certificate = Read(certificatePath);
            if (!CertificateRfcIdentity.MatchesDownloadRfc(certificate, rfc)) throw new InvalidDataException("El RFC de descarga del certificado no corresponde al trabajo o su formato no es compatible. En empresa / representante se usa exclusivamente el RFC de la empresa.");
            CheckCandidate(certificate);
            key = Read(keyPath);
            // Both buffers are assigned by this point. The loader receives the raw bytes, and they
            // are zeroed in finally after Load returns.
            return TransientPassword.Use(password, chars => LocalRsaCredential.Load(certificate!, key!, chars, now));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { throw new InvalidDataException("No se pudo abrir la e.firma. Revisa contraseña, vigencia, correspondencia y formato de los archivos."); }
        finally { if (certificate != null) CryptographicOperations.ZeroMemory(certificate); if (key != null) CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// Reads a whole file into a fresh array. Empty files and files over 32 KiB (32768 bytes) are
    /// rejected before anything is allocated. If the read fails, the partial buffer is zeroed
    /// before the exception is rethrown.
    /// </summary>
    private static byte[] Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > 32 * 1024) throw new InvalidDataException("Archivo de e.firma vacío o mayor a 32 KiB.");
        var bytes = new byte[(int)stream.Length];
        try { stream.ReadExactly(bytes); return bytes; }
        catch { CryptographicOperations.ZeroMemory(bytes); throw; }
    }
    internal static void CheckCandidate(byte[] certificate)
    {
        using var c = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificate!);
        var root = new System.Formats.Asn1.AsnReader(c.SubjectName.RawData, System.Formats.Asn1.AsnEncodingRules.DER); var sequence = root.ReadSequence(); root.ThrowIfNotEmpty();
        while (sequence.HasData)
        {
            var set = sequence.ReadSetOf();
            while (set.HasData)
            {
                // The value is skipped unread and only the OID decides. ThrowIfNotEmpty rejects an
                // attribute that has more than these two elements.
                var attribute = set.ReadSequence(); var oid = attribute.ReadObjectIdentifier(); attribute.ReadEncodedValue(); attribute.ThrowIfNotEmpty();
                if (oid == "2.5.4.11") throw new InvalidDataException("El certificado contiene una unidad organizativa y puede ser un sello digital. Selecciona tu e.firma; este formato no se admite en la conexión piloto.");
            }
        }
    }
    /// <summary>
    /// Builds the handler for each client: redirects are not followed, no cookies are kept,
    /// responses are not decompressed, no default credentials are sent, and the server
    /// certificate's revocation list is checked.
    /// </summary>
    internal static HttpClientHandler CreateHandler() => new() { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None, UseDefaultCredentials = false, CheckCertificateRevocationList = true };
    /// <summary>
    /// Runs a single workflow cycle. After the locks are taken, the polling gate is refreshed. If
    /// the remote side has set a not-before time that is still in the future, the stored local
    /// result is returned without tracing or connecting. Otherwise the gate is made current for the
    /// rest of the call through SatPollingContext.
    /// </summary>
    internal static async Task<GeneralSatWorkflowResult> RunCycleAsync(GeneralSatJobStore store, string jobId, LocalRsaCredential credential, bool consent, CancellationToken cancellation, Func<HttpMessageHandler>? handlerFactory = null, Action<string>? diagnosticPath = null, string? diagnosticFolder = null, Action<GeneralSatOperationPhase>? phase = null, SatPollingGate? polling = null)
    {
        if (!consent) throw new InvalidOperationException("Autoriza la conexión y el guardado local para continuar.");
        cancellation.ThrowIfCancellationRequested();
        var job = store.Open(jobId);
        // The using declaration keeps the lease until the method returns, so it also covers the
        // awaited cycle.
        using var locks = AcquireRunLocks(store, job);
        var requester = job.Queries[0].RequesterRfc;
        polling?.Refresh();
        if (polling?.RemoteNotBefore is { } notBefore && notBefore > DateTimeOffset.UtcNow) return new GeneralSatWorkflow(store, jobId, polling).ReadLocal();
        using var _ = SatPollingContext.Enter(polling);
        // The credential's certificate is checked again against this job's requester, because the
        // credential may have been opened for another RFC. The copy is zeroed whether or not it
        // matched.
        var publicCertificate = credential.CopyPublicCertificate();
        try { CheckCandidate(publicCertificate); if (!CertificateRfcIdentity.MatchesDownloadRfc(publicCertificate, requester)) throw new InvalidDataException("La e.firma no corresponde al trabajo guardado."); }
        finally { CryptographicOperations.ZeroMemory(publicCertificate); }
        // The trace is entered before any client exists, and its file path is reported to the
        // caller first.
        using var diagnostics = SatDiagnosticTrace.Enter(credential, jobId, diagnosticFolder);
        diagnosticPath?.Invoke(diagnostics.FilePath);
        // A supplied factory replaces CreateHandler for all four clients, and each call yields a
        // separate handler.
        handlerFactory ??= CreateHandler;
        using var auth = new SatAuthenticationClient(handlerFactory());
        using var submit = new ExperimentalSatSubmissionClient(handlerFactory());
        using var verify = new ExperimentalSatVerificationClient(handlerFactory());
        using var download = new ExperimentalSatPackageClient(handlerFactory());
        // The transport is disposed asynchronously in finally, before the using declarations
        // release the clients, diagnostics, polling context and locks in reverse order on return.
        var transport = new GeneralSatAuthenticatedTransport(requester, credential, auth, submit, verify, download, reuseWindow: TimeSpan.FromMinutes(1));
        try { return await new GeneralSatWorkflow(store, jobId, polling).RunCycleAsync(transport, consentToUnencryptedArchives: true, cancellation, phase).ConfigureAwait(false); }
        finally { await transport.DisposeAsync(); }
    }
    /// <summary>
    /// Runs the full download. Consent, format and output target are validated before the job is
    /// touched. Cycles then repeat through a follow-up runner, which is given 60 and reports each
    /// cycle result through progress. With organizedOutput, excelPath must be an existing folder.
    /// Otherwise it must be a new .xlsx path whose parent folder exists. Example: an existing
    /// report.xlsx is rejected, and so is a new name in a missing folder.
    /// </summary>
    internal static async Task<SatDesktopDownloadResult> RunAsync(GeneralSatJobStore store, string jobId, LocalRsaCredential credential, bool consent, string? excelPath, GeneralExcelFormat format, Action<GeneralSatWorkflowResult> progress, CancellationToken cancellation, Func<HttpMessageHandler>? handlerFactory = null, bool organizedOutput = false, bool generatePdf = false, Action<string>? diagnosticPath = null, string? diagnosticFolder = null, SemaphoreSlim? localWorkGate = null, bool completeLegacyMetadata = false, Func<CancellationToken, Task>? metadataPreparationForVerification = null)
    {
        if (!consent) throw new InvalidOperationException("Autoriza la conexión y el guardado local para continuar.");
        cancellation.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(format)) throw new ArgumentException("Formato Excel no admitido.");
        if (excelPath != null)
        {
            excelPath = SubmissionStoragePath.Check(excelPath);
            if (organizedOutput ? !Directory.Exists(excelPath)
                : !Path.GetExtension(excelPath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || File.Exists(excelPath) || Directory.Exists(excelPath)
                || !Directory.Exists(Path.GetDirectoryName(excelPath))) throw new InvalidDataException("Elige una carpeta existente y un nombre Excel nuevo antes de descargar.");
        }
        var job = store.Open(jobId);
        using var locks = AcquireRunLocks(store, job);
        var requester = job.Queries[0].RequesterRfc;
        var publicCertificate = credential.CopyPublicCertificate();
        try { CheckCandidate(publicCertificate); if (!CertificateRfcIdentity.MatchesDownloadRfc(publicCertificate, requester)) throw new InvalidDataException("La e.firma no corresponde al trabajo guardado."); }
        finally { CryptographicOperations.ZeroMemory(publicCertificate); }
        using var diagnostics = SatDiagnosticTrace.Enter(credential, jobId, diagnosticFolder);
        diagnosticPath?.Invoke(diagnostics.FilePath);
        handlerFactory ??= CreateHandler;
        using var auth = new SatAuthenticationClient(handlerFactory());
        using var submit = new ExperimentalSatSubmissionClient(handlerFactory());
        using var verify = new ExperimentalSatVerificationClient(handlerFactory());
        using var download = new ExperimentalSatPackageClient(handlerFactory());
        var transport = new GeneralSatAuthenticatedTransport(requester, credential, auth, submit, verify, download, reuseWindow: TimeSpan.FromMinutes(1));
        try
        {
            // Built without a polling gate, unlike the workflow in RunCycleAsync.
            var workflow = new GeneralSatWorkflow(store, jobId);
            GeneralSatFollowUpResult follow;
            // On an explicit resume, XML (CFDI) queries and metadata queries run as separate cycles, each
            // limited to its own criteria hashes.
            if (SatExplicitResumeContext.Current is not null)
            {
                // With completeLegacyMetadata set, the supplied preparation is used, or else
                // missing metadata queries are added to the stored job on a worker thread. Without
                // the flag, no preparation runs.
                Func<CancellationToken, Task>? metadataAction = completeLegacyMetadata
                    ? metadataPreparationForVerification ?? (async token => { await Task.Run(() => store.AddMissingMetadataQueries(jobId, token), token).ConfigureAwait(false); })
                    : null;
                // Each cycle reopens the job when it starts, so its scope sees queries added by
                // metadata preparation.
                follow = await new SatIndividualDownloadCoordinator(
                    async token => { using var fiscalScope = new SatIndividualQueryScope(store.Open(jobId).Queries.Where(q => q.Content == SatDownloadContent.Cfdi).Select(q => q.CriteriaHash));
                        // The local work gate, when given, wraps only the XML cycle. The metadata
                        // cycle always runs without it.
                        return localWorkGate is null ? await workflow.RunCycleAsync(transport, true, token).ConfigureAwait(false) : await SatXmlDeliverySession.GuardCycle(localWorkGate, t => workflow.RunCycleAsync(transport, true, t), token).ConfigureAwait(false); },
                    async token => { using var fiscalScope = new SatIndividualQueryScope(store.Open(jobId).Queries.Where(q => q.Content == SatDownloadContent.Metadata).Select(q => q.CriteriaHash));
                        return await workflow.RunCycleAsync(transport, true, token).ConfigureAwait(false); },
                    () => new GeneralSatWorkflow(store, jobId).ReadLocal(),
                    prepareMetadata: metadataAction).RunAsync(60, progress, cancellation).ConfigureAwait(false);
            }
            else follow = await (localWorkGate is null ? new GeneralSatFollowUp(workflow, transport, true)
                : new GeneralSatFollowUp(token => SatXmlDeliverySession.GuardCycle(localWorkGate, t => workflow.RunCycleAsync(transport, true, t), token),
                    () => DateTimeOffset.UtcNow, (duration, token) => Task.Delay(duration, token))).RunAsync(60, progress, cancellation).ConfigureAwait(false);
            // Checked again after the follow-up returns, so a cancelled run never starts an
            // export.
            cancellation.ThrowIfCancellationRequested();
            GeneralSatExcelResult? excel = null;
            OrganizedOutputResult? publication = null;
            // Export happens only when a path was chosen and the last cycle ended LocallyFinished. Otherwise
            // the result carries no Excel.
            if (excelPath != null && follow.Last.State == GeneralSatWorkflowState.LocallyFinished)
            {
                var exporter = new GeneralSatExcelCoordinator(store, jobId);
                if (organizedOutput)
                {
                    // The organized export can publish partially. A cancellation is rethrown, and
                    // any delivery with no Excel path or with an error fails the whole run with
                    // IOException, while documents already published stay on disk.
                    var organized = exporter.ExportOrganized(excelPath, cancellation, generatePdf);
                    publication = organized;
                    if (organized.WasCancelled) throw new OperationCanceledException(cancellation);
                    if (organized.Deliveries.Any(p => p.ExcelPath is null || p.Error is not null)) throw new IOException("Salida incompleta; los documentos y resultados publicados se conservan.");
                    // Fills the single-file result from the organized one: the first Excel path,
                    // zeros for the first two counts, the selected documents, rejected plus
                    // outside-selection entries, and false.
                    excel = new(organized.FirstExcel!, new(0, 0, organized.SelectedDocuments,
                        organized.RejectedEntries + organized.OutsideSelection, false), 0);
                }
                else excel = exporter.ExportNew(excelPath, format, cancellation);
            }
            // Publication is set only on the organized path; on the plain path it stays null.
            return new(follow, excel) { Publication = publication };
        }
        finally { await transport.DisposeAsync(); }
    }

    /// <summary>
    /// Retries one unconfirmed package, named by criteria and package, under the same month locks
    /// and certificate check. Unlike the run methods, it has no consent check, no diagnostics trace
    /// and no handler factory, so CreateHandler always builds the handlers.
    /// </summary>
    internal static async Task<GeneralSatPackageCycle> RecoverPackageAsync(GeneralSatJobStore store, string jobId, LocalRsaCredential credential, string criteria, string package, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var job = store.Open(jobId);
        using var locks = AcquireRunLocks(store, job);
        var requester = job.Queries[0].RequesterRfc;
        var publicCertificate = credential.CopyPublicCertificate();
        // A mismatch here throws InvalidOperationException, not the InvalidDataException used by
        // the run methods.
        try { CheckCandidate(publicCertificate); if (!CertificateRfcIdentity.MatchesDownloadRfc(publicCertificate, requester)) throw new InvalidOperationException("La e.firma no corresponde al trabajo."); }
        finally { CryptographicOperations.ZeroMemory(publicCertificate); }
        using var auth = new SatAuthenticationClient(CreateHandler());
        using var submit = new ExperimentalSatSubmissionClient(CreateHandler());
        using var verify = new ExperimentalSatVerificationClient(CreateHandler());
        using var download = new ExperimentalSatPackageClient(CreateHandler());
        var transport = new GeneralSatAuthenticatedTransport(requester, credential, auth, submit, verify, download, reuseWindow: TimeSpan.FromMinutes(1));
        try { return await new GeneralSatPackageCoordinator(store, jobId).RecoverUnconfirmedAsync(criteria, package, true, transport, true, token).ConfigureAwait(false); }
        finally { await transport.DisposeAsync(); }
    }
}
