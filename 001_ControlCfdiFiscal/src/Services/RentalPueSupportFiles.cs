/*
 * Records and re-checks a PDF support file attached to a manual PUE evidence entry in a dossier.
 * ObserveAsync captures a diagnostic snapshot, finds the invoice that carries the evidence, and
 * hashes a PDF of 1 byte to 8 MiB with SHA-256. It returns the file reference together with the
 * invoice's XML hash and the snapshot. ValidateCurrentAsync later takes that observation and
 * repeats the same checks through the shared Find, PdfPath and Open helpers. It fails if the
 * dossier, XML hash, file length or file hash no longer match.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public static class RentalPueSupportFiles
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public const long MaxBytes = 8L*1024L*1024L;
    static RentalPueObservation Find(RentalPueDiagnosticSnapshot snapshot,RentalIncomeSourceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if(identity.Kind!=RentalIncomeSourceKind.ManualPueEvidence)throw new ArgumentException("El soporte requiere una referencia de evidencia PUE, no una decisión REP.");
        // SingleOrDefault throws if two invoices hold evidence with the same identity. No match
        // raises the ArgumentException.
        return snapshot.Invoices.SingleOrDefault(row=>row.Evidence.Any(e=>e.SourceIdentity==identity))??throw new ArgumentException("La evidencia PUE no existe o está anulada en este expediente.");
    }
    static string PdfPath(string path)
    {
        var full=AccountingSourceInspector.LocalPath(path);
        if(!full.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Selecciona un archivo PDF individual de soporte. No se interpreta ni valida su contenido.");
        return full;
    }
    static FileStream Open(string path)
    {
        AccountingSourceInspector.RequirePlainAncestors(path,true);
        // FileShare.Read lets other readers open the file but blocks writers while the stream is
        // open.
        var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,64*1024,FileOptions.SequentialScan|FileOptions.Asynchronous);
        long length=stream.Length;
        // The stream is disposed here because the caller never receives it when the size check
        // fails.
        if(length<1||length>MaxBytes){stream.Dispose();throw new IOException("Soporte vacío o mayor de 8 MiB.");}
        return stream;
    }
    public static async Task<RentalPueSupportObservation> ObserveAsync(Dossier dossier,RentalIncomeSourceIdentity identity,string path,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var snapshot=RentalPueDiagnostic.Capture(dossier);
        var invoice=Find(snapshot,identity);
        var full=PdfPath(path);
        await using var stream=Open(full);
        long length=stream.Length;
        // Convert.ToHexString yields uppercase hex, which is the form later compared against
        // source.Sha256.
        var hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,token).ConfigureAwait(false));
        token.ThrowIfCancellationRequested();
        // Ancestors are checked again after the read, so a path change during hashing is caught
        // before the observation is returned.
        AccountingSourceInspector.RequirePlainAncestors(full,true);
        // Comparing the length before and after hashing detects a file that grew or shrank while
        // it was being read.
        if(stream.Length!=length)throw new IOException("El soporte cambió durante la lectura.");
        // This confirms the dossier still matches the snapshot taken before the file work.
        RentalPueDiagnostic.ValidateCurrent(dossier,snapshot);
        return new(identity,new(full,hash,length,DateTimeOffset.UtcNow),invoice.XmlSha256,snapshot);
    }
    public static async Task<DateTimeOffset> ValidateCurrentAsync(Dossier dossier,RentalPueSupportObservation observation,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(observation);
        RentalPueDiagnostic.ValidateCurrent(dossier,observation.Snapshot);
        // The invoice is looked up again in the stored snapshot, so its XML hash must equal the
        // one recorded at observation time.
        if(Find(observation.Snapshot,observation.SourceIdentity).XmlSha256!=observation.XmlSha256)throw new ArgumentException("Referencia XML inconsistente.");
        var source=observation.File;
        AccountingSourceInspector.ValidateReference(source,AccountingEvidenceRole.SourceDocument);
        var full=PdfPath(source.Path);
        // An oversized recorded length is rejected before the file is opened.
        if(source.Length>MaxBytes)throw new ArgumentException("Soporte mayor de 8 MiB.");
        await using var stream=Open(full);
        // Either a length or a hash mismatch rejects the observation. The comparison is ordinal,
        // so the stored hash must keep the uppercase form.
        if(stream.Length!=source.Length||Convert.ToHexString(await SHA256.HashDataAsync(stream,token).ConfigureAwait(false))!=source.Sha256)throw new IOException("El soporte cambió. Selecciónalo y revísalo de nuevo; la observación anterior no autoriza el cálculo.");
        token.ThrowIfCancellationRequested();
        AccountingSourceInspector.RequirePlainAncestors(full,true);
        RentalPueDiagnostic.ValidateCurrent(dossier,observation.Snapshot);
        return DateTimeOffset.UtcNow;
    }
}
