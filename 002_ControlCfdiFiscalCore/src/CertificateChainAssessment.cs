using System.Security.Cryptography.X509Certificates;
namespace ControlCfdiFiscal.Core;
/// <summary>Resultado local de cadena; no sustituye revocación, listas SAT ni autoridad.</summary>
public sealed record CertificateChainAssessment(bool ChainsToProvidedAuthority,X509ChainStatusFlags Status,DateTimeOffset EvaluatedUtc)
{
    /// <summary>Esta nota de versión no implementa OCSP/CRL.</summary>
    public bool RevocationChecked=>false;
    /// <summary>No valida que la autoridad sea genuinamente de SAT.</summary>
    public bool SatAuthorityVerified=>false;
    /// <summary>No implica que la FIEL esté autorizada para autenticación SAT.</summary>
    public bool CanAuthenticate=>false;
    /// <summary>
    /// The fixed text carries no chain status, so logging this object never suggests that SAT
    /// authentication is allowed.
    /// </summary>
    public override string ToString()=>"Diagnóstico local de cadena; no autoriza autenticación SAT";
}
