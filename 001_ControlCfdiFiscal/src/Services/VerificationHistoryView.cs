/*
 * Turns an encrypted SAT verification history file into display strings. Open loads the file for
 * an expected request id and RFC, then builds one row per attempt, a summary and the package ids
 * that may be checked. VerifyPackage accepts only one of those ids and checks a receipt and
 * archive against the opened history's request id and RFC. Open starts with Clear, so a failed
 * load leaves the view empty rather than showing the previous history.
 */
using ControlCfdiFiscal.Core;
using System.Globalization;

namespace ControlCfdiFiscal.Services;

/// <summary>Read-only view over an encrypted local SAT verification history.</summary>
public sealed class VerificationHistoryView
{
    /// <summary>
    /// Assigned only after rows and summary are built; VerifyPackage refuses to run while it is
    /// null.
    /// </summary>
    private SatVerificationHistory? opened;
    public IReadOnlyList<string> PackageIds { get; private set; } = [];
    public string PackageSummary { get; private set; } = "Sin comprobación de paquete.";
    public void ClearPackage() => PackageSummary = "Sin comprobación de paquete.";
    public void VerifyPackage(string packageId, string receiptPath, string archivePath)
    {
        // Reset first so that a failed check never leaves an earlier success message showing.
        ClearPackage();
        // The id must be in PackageIds (ordinal), so only ids from a history whose latest response
        // allowed package requests pass.
        if (opened is null || !PackageIds.Contains(packageId, StringComparer.Ordinal)) throw new InvalidOperationException("Selecciona un paquete del historial abierto.");
        PackageReceiptView view = new EncryptedPackageReceiptStore().LoadAndVerify(receiptPath, opened.RequestId, opened.RequesterRfc, packageId, archivePath);
        PackageSummary = $"Coincidencia local de identidad y SHA-256: {view.Bytes} bytes. No acredita origen SAT, disponibilidad actual ni validez fiscal.";
    }

    public string Summary { get; private set; } = "Sin historial abierto.";
    public IReadOnlyList<VerificationHistoryRow> Rows { get; private set; } = [];

    public void Clear()
    {
        opened = null;
        PackageIds = [];
        ClearPackage();
        Summary = "Sin historial abierto.";
        Rows = [];
    }

    public void Open(string path, string expectedRequestId, string expectedRfc)
    {
        Clear();
        SatVerificationHistory history = new EncryptedVerificationHistoryStore().Load(path, expectedRequestId, expectedRfc);
        // Times are rendered as UTC round-trip "O" strings. Result prefers the Failure text. An
        // attempt without a response shows "—" for code, request code and CFDI count, and 0
        // packages.
        Rows = [.. history.Attempts.Select(a => new VerificationHistoryRow(a.StartedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), a.CompletedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), a.Failure ?? StateLabel(a.Response), a.Response?.Code ?? "—", a.Response?.RequestCode ?? "—", a.Response?.CfdiCount.ToString(CultureInfo.InvariantCulture) ?? "—", a.Response?.PackageIds.Count ?? 0))];
        // Order matters: an empty history is reported first, then a failed latest attempt, and
        // only then CanRequestPackages.
        Summary = history.Latest is null ? "Historial vacío: no contiene verificaciones."
            : history.Latest.Failure is not null ? "El último intento registrado falló. Una respuesta anterior no acredita disponibilidad actual de paquetes."
            : history.CanRequestPackages ? "La última respuesta guardada indicaba paquetes solicitables. No confirma disponibilidad actual ni descarga realizada."
            : "La última respuesta guardada no habilita solicitar paquetes.";
        Summary += " Archivo local: no se consultó el SAT al abrirlo. No acredita autenticidad de origen, descarga ni cierre fiscal.";
        opened = history;
        // Otherwise left empty, which makes VerifyPackage reject every id.
        PackageIds = history.CanRequestPackages ? [.. history.Latest!.Response!.PackageIds] : [];
    }

    /// <summary>
    /// EnProceso gets a fixed label; every other state shows its name with the raw value in
    /// parentheses.
    /// </summary>
    private static string StateLabel(SatDownloadVerification response) => response.State switch
    {
        SatDownloadRequestState.Desconocido => $"Desconocido ({response.RawState})",
        SatDownloadRequestState.EnProceso => "En proceso (2)",
        _ => $"{response.State} ({response.RawState})",
    };
}

/// <summary>
/// Every field except PackageCount is preformatted text for display.
/// </summary>
public sealed record VerificationHistoryRow(string StartedUtc, string CompletedUtc, string Result, string Code, string RequestCode, string CfdiCount, int PackageCount);
