/*
 * Holds the e.firma source for one batch RFC and opens it into a LocalRsaCredential when a cycle
 * needs one. The source is either certificate and key paths with a private copy of the password,
 * or a saved catalog entry. Open turns local read and decode failures into
 * SatBatchCredentialException codes, which stop the RFC if they reach RunAsync.
 * GeneralSatBatchStep carries one cycle's workflow result and the flags that Observe reads.
 */
using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class GeneralSatBatchCredential : IDisposable
{
    private SavedFielCatalog? savedCatalog;
    private System.Security.SecureString? password;
    internal string Rfc { get; }
    internal string CertificatePath { get; }
    internal string KeyPath { get; }
    internal string? SavedRfc { get; private set; }
    internal bool SavedSource { get; private set; }
    /// <summary>
    /// A saved entry counts as having a password. A placeholder has SavedSource but no SavedRfc, so
    /// it does not.
    /// </summary>
    internal bool HasPassword => password is { Length: > 0 } || SavedRfc is not null;
    internal GeneralSatBatchCredential(string rfc, string certificatePath, string keyPath, System.Security.SecureString? secret = null)
    {
        // The secret is copied and made read-only, so the caller may dispose its own SecureString;
        // ClearPassword releases this copy.
        SatDownloadQuery.ValidateRfc(rfc); Rfc=rfc; CertificatePath=certificatePath; KeyPath=keyPath; if(secret is not null){password=secret.Copy();password.MakeReadOnly();}
    }
    internal static GeneralSatBatchCredential FromSaved(string rfc, SavedFielCatalog? catalog = null)
    {
        // Without a catalog, a default one is made. Inspect runs at once with the current UTC
        // time, before any Open.
        catalog??=new(null, null);catalog.Inspect(rfc,DateTimeOffset.UtcNow); return new(rfc,"","",null){SavedRfc=rfc,SavedSource=true,savedCatalog=catalog};
    }
    internal static GeneralSatBatchCredential SavedPlaceholder(string rfc) => new(rfc,"","",null){SavedSource=true};
    internal LocalRsaCredential Open(DateTimeOffset now)
    {
        // A missing password fails with EFIRMA_FALTANTE before any file or catalog is read.
        if (!HasPassword) throw new SatBatchCredentialException("EFIRMA_FALTANTE", "Vuelve a ingresar e.firma para continuar este RFC. No se comprobó una contraseña incorrecta.");
        try { return SavedRfc is null ? SatDesktopDownload.OpenCredential(CertificatePath,KeyPath,Rfc,password,now) : (savedCatalog??new(null, null)).Open(SavedRfc,now); }
        catch (InvalidDataException) { throw new SatBatchCredentialException("EFIRMA_LOCAL_NO_ABRE", "No se pudo abrir/comprobar la e.firma local. Revisa contraseña, certificado, llave y vigencia; no es un fallo temporal de autenticación SAT."); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new SatBatchCredentialException("EFIRMA_ARCHIVO_NO_DISPONIBLE", "No se pudo leer la e.firma local. Revisa existencia y permisos del certificado y la llave."); }
    }
    /// <summary>
    /// Also drops the saved RFC and catalog, so HasPassword turns false and the next Open fails
    /// with EFIRMA_FALTANTE; SavedSource is kept. A second call finds nothing to dispose.
    /// </summary>
    internal void ClearPassword()
    {
        password?.Dispose();
        password=null;
        SavedRfc=null;
        savedCatalog=null;
    }
    public void Dispose() => ClearPassword();
    public override string ToString()=>"e.firma temporal del lote (credenciales omitidas)";
}

internal sealed record GeneralSatBatchStep(GeneralSatWorkflowResult Workflow, string? ExcelPath = null, OrganizedOutputResult? Publication = null)
{
    internal bool PublicationFailed { get; init; }
    internal string? PublicationIssue { get; init; }
    internal bool PartialFilesAvailable { get; init; }
    internal bool PublicationQueued { get; init; }
    internal bool AccessExpired { get; init; }
    public override string ToString()=>"Resultado del RFC en el lote (datos omitidos)";
}
