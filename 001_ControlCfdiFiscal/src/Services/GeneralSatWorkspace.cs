/*
 * Builds the local workspace for SAT download jobs: it checks a chosen public certificate before
 * use, opens a saved job file, and turns each query of a job into one display row. ReadCertificate
 * and Open take a raw path and either return usable values or throw InvalidDataException with
 * user-facing text. Read depends on a store and job id such as the pair Open returns. For each
 * query it leases the submission record so rows are never built while another operation holds it.
 * It then merges submission, verification and package state into a status, a next-check time, a
 * package summary and a suggested action.
 */
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Canonical path and selected-record resolution for the public SAT workspace.</summary>
internal static class GeneralSatWorkspace
{
    /// <summary>
    /// Per-user folder under the local application data directory; only the path is built here,
    /// nothing is created on disk.
    /// </summary>
    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ImportadorGeneral",
        "TrabajosSAT");

    /// <summary>
    /// Accepts only a .cer file of 1 to 32 KiB whose RFC can be read, whose validity window
    /// contains now, and whose RFC passes query validation. Any failure throws
    /// InvalidDataException, so callers only need to handle one exception type.
    /// </summary>
    internal static GeneralSatCertificateSelection ReadCertificate(string path, DateTimeOffset now)
    {
        path = BatchLocalInputPath.Check(path);
        if (!Path.GetExtension(path).Equals(".cer", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Selecciona el certificado público .cer.");
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The upper bound also makes the int cast below safe, because the length is at most
            // 32768.
            if (stream.Length is <= 0 or > 32 * 1024) { throw new InvalidDataException("Certificado vacío o mayor a 32 KiB."); }
            var content = new byte[(int)stream.Length];
            stream.ReadExactly(content);
            // The RFC comes from the raw bytes before the X509 load, so a certificate with no
            // usable RFC is rejected without its dates being checked.
            var identity = CertificateRfcIdentity.InspectCertificate(content);
            var rfc = identity.DownloadRfc ?? throw new InvalidDataException("No se pudo leer un RFC simple o un formato empresa / representante compatible.");

            using var certificate = X509CertificateLoader.LoadCertificate(content);
            // Both bounds become UTC instants and DateTimeOffset compares instants, so the offset
            // of now has no effect; a now exactly equal to either bound is still accepted.
            var notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime());
            var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
            if (now < notBefore || now > notAfter)
            {
                throw new InvalidDataException("El certificado está fuera de su intervalo de fechas.");
            }
            // RFC validation runs only after the date check, so an expired certificate reports its
            // dates rather than its RFC.
            SatDownloadQuery.ValidateRfc(rfc);
            return new GeneralSatCertificateSelection(rfc, notBefore, notAfter, identity.RepresentativeRfc);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Only cryptographic parse errors are rewritten here; InvalidDataException thrown
            // inside the try passes through with its own message.
            throw new InvalidDataException("No se pudo leer un certificado público compatible.");
        }
    }

    /// <summary>
    /// The file name without its extension is the job id and its folder is the store root, so
    /// C:\Trabajos\abc.cgj opens job "abc" in a store rooted at C:\Trabajos.
    /// </summary>
    internal static (GeneralSatJobStore Store, GeneralSatSavedJob Job) Open(string path)
    {
        path = SubmissionStoragePath.Check(path);
        if (!Path.GetExtension(path).Equals(".cgj", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            throw new InvalidDataException("Selecciona un trabajo guardado .cgj.");
        }
        var store = new GeneralSatJobStore(Path.GetDirectoryName(path));
        return (store, store.Open(Path.GetFileNameWithoutExtension(path)));
    }

    /// <summary>
    /// Returns the rows in the job's query order. A cancellation throws OperationCanceledException,
    /// so no partial list is ever returned.
    /// </summary>
    internal static IReadOnlyList<GeneralSatWorkspaceRow> Read(GeneralSatJobStore store, string jobId, CancellationToken cancellation = default)
    {
        var submissions = new GeneralSatSubmissionCoordinator(store, jobId);
        var verifications = new GeneralSatVerificationCoordinator(store, jobId, null, null);
        var packages = new GeneralSatPackageCoordinator(store, jobId, null);
        var rows = new List<GeneralSatWorkspaceRow>();
        foreach (var query in store.Open(jobId).Queries)
        {
            cancellation.ThrowIfCancellationRequested();
            // The lease is disposed at the end of each loop pass, so only one query is held at a
            // time. A null lease means another operation holds this query, so a placeholder row is
            // emitted and its state is not read.
            using var leasedSubmission = submissions.TryLease(query);
            if (leasedSubmission is null)
            {
                rows.Add(new GeneralSatWorkspaceRow(
                    query.Direction.ToString(),
                    query.Content == SatDownloadContent.Cfdi ? "XML" : "Metadata",
                    $"{query.Interval.Start:dd/MM/yyyy HH:mm:ss} – {query.Interval.End:dd/MM/yyyy HH:mm:ss}",
                    "En uso por otra operación",
                    "",
                    "—",
                    "Espera a que termine la otra operación y actualiza la vista."));
                continue;
            }

            // The verification history is needed later to read each package's state, and the
            // tracking state picks both the status and the next action.
            var (verificationRequest, history, tracking) = verifications.Read(query);
            // While the receipt is still awaited, the submission record explains why. A response
            // without a tracking folio is further split by the SAT response code saved with it.
            var status = tracking.State switch
            {
                GeneralSatTrackingState.AwaitingReceipt => submissions.Read(query).State switch
                {
                    GeneralSatRequestState.NotAttempted => "Preparada; todavía no enviada",
                    GeneralSatRequestState.Unconfirmed => "Envío sin confirmar; revisar antes de continuar",
                    GeneralSatRequestState.Rejected305 => "SAT 305: certificado inválido; recuperación explícita disponible en el lote",
                    GeneralSatRequestState.ResponseWithoutTracking => submissions.Read(query).ResponseCode switch
                    {
                        "5005" => "SAT 5005: solicitud duplicada; no se reenvía",
                        "5012" => "SAT 5012: CFDI no disponible por este canal",
                        _ => "Respuesta sin folio utilizable",
                    },
                    _ => "Revisar registro de solicitud",
                },
                GeneralSatTrackingState.ReadyToCheck => "Folio guardado; pendiente de verificación",
                GeneralSatTrackingState.Waiting => "Solicitud pendiente de preparación",
                GeneralSatTrackingState.RetryLater => "Consulta pendiente de reintento",
                GeneralSatTrackingState.PackagesAvailable => $"{tracking.PackageIds.Count} paquete(s) disponibles según la verificación",
                GeneralSatTrackingState.Empty => "Sin comprobantes informados",
                GeneralSatTrackingState.Rejected => "Solicitud rechazada",
                GeneralSatTrackingState.Expired => "Solicitud vencida",
                GeneralSatTrackingState.Damaged => "Registro dañado o pendiente de recuperación",
                _ => "Requiere revisión",
            };
            // The next scheduled check is shown in local time, or left empty when none is stored.
            var next = tracking.NextCheckUtc is { } nextCheck ? nextCheck.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") : "";
            var nextAction = tracking.State switch
            {
                GeneralSatTrackingState.AwaitingReceipt => submissions.Read(query).State switch
                {
                    GeneralSatRequestState.NotAttempted => "Pulsa Descargar / continuar e introduce tu e.firma.",
                    GeneralSatRequestState.Unconfirmed => "Revisa el envío incierto; no lo repitas creando otro trabajo.",
                    GeneralSatRequestState.Rejected305 => "En el lote, cambia e.firma y usa Preparar nuevo intento 305; conserva este trabajo.",
                    _ => "Revisa la respuesta guardada antes de preparar otra solicitud.",
                },
                GeneralSatTrackingState.ReadyToCheck => "Continúa con tu e.firma para consultar el folio guardado.",
                GeneralSatTrackingState.Waiting or GeneralSatTrackingState.RetryLater => "Continúa con tu e.firma; se respetará la próxima consulta guardada.",
                GeneralSatTrackingState.Empty => "No hay paquetes en esta consulta. Revisa la cobertura del Excel.",
                GeneralSatTrackingState.PackagesAvailable => "Continúa para descargar los paquetes pendientes.",
                _ => "Conserva el trabajo y revisa la incidencia antes de otra solicitud.",
            };
            var packageDetail = "—";
            // The package count set above is replaced by a count of local package states. Without
            // history or package ids, the verification is treated as needing review.
            if (tracking.State == GeneralSatTrackingState.PackagesAvailable)
            {
                if (history is null || tracking.PackageIds is not { Count: > 0 })
                {
                    status = "Verificación sin paquetes utilizables; requiere revisión";
                    nextAction = "Revisa la verificación guardada; no se confirmó una descarga completa.";
                }
                else
                {
                    var saved = 0;
                    var ready = 0;
                    var unconfirmed = 0;
                    var damaged = 0;
                    foreach (var package in tracking.PackageIds)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        switch (packages.ReadPackage(query, history, package).State)
                        {
                            case GeneralSatPackageState.Saved: saved++; break;
                            case GeneralSatPackageState.Ready: ready++; break;
                            case GeneralSatPackageState.Unconfirmed: unconfirmed++; break;
                            // Any state other than Saved, Ready or Unconfirmed is counted as
                            // damaged.
                            default: damaged++; break;
                        }
                    }

                    // With 3 packages where 2 are Saved and 1 is Ready, this gives "2/3 guardados
                    // · 1 pendientes · 0 sin confirmar · 0 dañados" and the status below becomes
                    // the partial one.
                    packageDetail = $"{saved}/{tracking.PackageIds.Count} guardados · {ready} pendientes · {unconfirmed} sin confirmar · {damaged} dañados";
                    // Incidents take precedence over completion. When nothing is saved yet and
                    // there are no incidents, the earlier "paquete(s) disponibles" status and its
                    // action are kept.
                    if (unconfirmed + damaged > 0)
                    {
                        status = "Descarga con incidencias; requiere revisión";
                        nextAction = "Conserva el trabajo. Los paquetes inciertos o dañados no se repiten automáticamente; puedes exportar lo disponible.";
                    }
                    else if (saved == tracking.PackageIds.Count)
                    {
                        status = "Descarga guardada y comprobada localmente";
                        nextAction = "Puedes generar Excel de lo guardado, sin volver a consultar al SAT.";
                    }
                    else if (saved > 0)
                    {
                        status = "Descarga parcial guardada";
                        nextAction = "Continúa los paquetes pendientes o genera un Excel parcial de lo guardado.";
                    }
                }
            }

            rows.Add(new GeneralSatWorkspaceRow(
                query.Direction.ToString(),
                query.Content == SatDownloadContent.Cfdi ? "XML" : "Metadata",
                $"{query.Interval.Start:dd/MM/yyyy HH:mm:ss} – {query.Interval.End:dd/MM/yyyy HH:mm:ss}",
                status,
                next,
                packageDetail,
                nextAction));
        }
        return rows.AsReadOnly();
    }
}
