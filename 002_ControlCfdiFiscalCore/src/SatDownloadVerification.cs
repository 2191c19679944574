/*
 * Holds a SAT verification reply for a download request and decides from its codes whether
 * packages can be fetched; the raw state number is kept and mapped to the enum only when read.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>Status visible returned by SAT for an existing download request identifier.</summary>
public sealed class SatDownloadVerification
{
    public string Code { get; }
    public int RawState { get; }
    public string RequestCode { get; }
    public int CfdiCount { get; }
    public string Message { get; }
    public IReadOnlyList<string> PackageIds { get; }

    /// <summary>
    /// Values 1 to 6 are cast straight to the enum; anything else, such as 0 or 7, reads as
    /// Desconocido.
    /// </summary>
    public SatDownloadRequestState State =>
        RawState is >= 1 and <= 6 ? (SatDownloadRequestState)RawState : SatDownloadRequestState.Desconocido;
    /// <summary>
    /// All four conditions must hold: both codes equal "5000", the state is Terminada, and there is
    /// at least one package id.
    /// </summary>
    public bool CanRequestPackages =>
        Code == "5000" && RequestCode == "5000" &&
        State == SatDownloadRequestState.Terminada && PackageIds.Count > 0;

    internal SatDownloadVerification(
        string code, int state, string requestCode, int count, string message, string[] packages)
    {
        Code = code; RawState = state; RequestCode = requestCode;
        // The packages array is cloned, so changes the caller makes to it later do not affect
        // PackageIds.
        CfdiCount = count; Message = message; PackageIds = Array.AsReadOnly((string[])packages.Clone());
    }
    public override string ToString() => "Verificación de solicitud SAT (contenido omitido; no acredita descarga)";
}
