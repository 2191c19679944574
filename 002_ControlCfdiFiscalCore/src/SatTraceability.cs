/*
 * Builds two local, non-network artifacts for a validated taxpayer profile: a download plan with
 * one unsent request per direction covering the profile's calendar month, and a report describing
 * a locally organized batch of XML files. Both entry points run the same profile validation first,
 * so an invalid profile throws before anything is built. Neither fills in a SAT acknowledgement,
 * status or download time; those fields stay as fixed placeholders.
 */
using System.Globalization;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Report snapshot; SatAssessment and OrganizationCancelled are init-only, so they are set with an
/// object initializer after the positional fields.
/// </summary>
public sealed record LocalOrganizationReport(int FormatVersion, string Rfc, string Period, DateTimeOffset IncorporatedUtc,
    DateTimeOffset? DownloadedUtc, string SatStatus, DateTimeOffset? SatStatusCheckedUtc, bool DownloadCompletenessVerified,
    bool FiscalPeriodValidated, string Criterion, IReadOnlyList<string> Warnings, IReadOnlyList<OrganizedXml> Files)
{
    public SatAssessment SatAssessment { get; init; } = new();
    public bool OrganizationCancelled { get; init; }
}

public static class SatTraceability
{
    public static SatDownloadPlan Prepare(TaxpayerProfile profile, SatAccessMode mode)
    {
        Validate(profile);
        if (!Enum.IsDefined(mode)) throw new ArgumentException("Modalidad de acceso desconocida.");
        // last is one second before the first day of the next month, so it falls at 23:59:59 on
        // the month's final day whether that day is the 28th, 29th, 30th or 31st; both bounds are
        // later formatted without any offset and with invariant culture.
        DateTime first = new(profile.Year, profile.Month, 1), last = first.AddMonths(1).AddSeconds(-1);
        var requests = new[] { "Emitidos", "Recibidos" }.Select(direction => new PlannedSatRequest(
            Guid.NewGuid(), direction, "No enviada", null,
            first.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            last.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))).ToArray();
        return new SatDownloadPlan(1, Guid.NewGuid(), profile.Rfc, profile.Period, mode.ToString(), DateTimeOffset.UtcNow,
            Array.AsReadOnly(requests),
            "Plan local, NO acuse SAT. No se ha autenticado ni enviado ninguna solicitud. Fechas de emisión según calendario del comprobante, sin conversión a UTC. El conector automático aún no está implementado. No contiene credenciales.");
    }

    public static LocalOrganizationReport Report(TaxpayerProfile profile, OrganizedBatch batch)
    {
        Validate(profile);
        ArgumentNullException.ThrowIfNull(batch);
        // Format version 3; download time, status check time and both verification flags stay
        // unset, and the batch files are copied into a new array.
        return new LocalOrganizationReport(3, profile.Rfc, profile.Period, DateTimeOffset.UtcNow, null, "No consultado",
            null, false, false, "Mes de emisión",
            Array.AsReadOnly(["La fecha de incorporación local NO acredita la fecha de descarga ni el estado ante SAT.",
                "Este lote NO representa necesariamente todos los documentos del periodo fiscal. Puede requerir facturas de otros meses y evidencia de cobros/pagos.",
                "REP: lectura parcial; no hay conciliación fiscal de parcialidades, monedas ni impuestos.",
                "CFDI de retenciones e información de pagos: formato independiente aún no compatible.",
                "Nómina: identificación documental, sin validación completa de su deducibilidad.",
                "Los XML y este informe se guardan sin cifrado; una carpeta sincronizada puede enviarlos a la nube."]),
            batch.Files.ToArray()) { OrganizationCancelled = batch.WasCancelled };
    }

    static void Validate(TaxpayerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        string? error = profile.Validate();
        if (error is not null) throw new ArgumentException(error);
    }
}
