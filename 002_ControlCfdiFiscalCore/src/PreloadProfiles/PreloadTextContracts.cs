/*
 * Decides whether a year capture has accepted the current text-contract version. Acceptance can be
 * year-wide, through TextContractsVersion, or per month and concept, through stored confirmations.
 * InitializeNew stamps the version only on a capture that holds no loaded file, history,
 * adjustments, decisions or non-default period data, so older captures stay unacknowledged.
 * Acknowledge records confirmations per concept and clears those concepts' reviews, and Notice
 * builds the message that lists the changed concepts.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadTextContracts
{
    public const string Version = "PRECARGA-TEXTOS-V85-20261018";
    public static bool Acknowledged(PreloadYearCapture capture) => capture.TextContractsVersion == Version;
    /// <summary>
    /// A period confirmation counts only if its stored Version equals the current constant. When
    /// the year-wide check fails, the lookup goes through Period, which adds a default month entry
    /// if absent and throws outside 1 to 12.
    /// </summary>
    public static bool Acknowledged(PreloadYearCapture capture,int month,string concept)=>Acknowledged(capture)||capture.Period(month).TextConfirmations.TryGetValue(concept,out var c)&&c.Version==PreloadTextContracts.Version;

    /// <summary>
    /// Period data counts as fresh only if every field key is a default key still holding "0",
    /// every choice is blank, and there are no reviews or confirmations; a capture with no periods
    /// passes.
    /// </summary>
    private static bool Fresh(PreloadYearCapture capture) => capture.LoadedFileSha256.Length == 0 && capture.History.Count == 0
        && capture.Adjustments.Count == 0 && capture.Voids.Count == 0 && capture.VatCredits.Count == 0 && capture.RentalExcess.Count == 0
        && capture.SourceDecisions.Count == 0 && capture.Periods.Values.All(p => p.Choices.Values.All(string.IsNullOrWhiteSpace)
        && p.Fields.All(f => p.DefaultFields.Contains(f.Key) && f.Value == "0") && p.Reviews.Count == 0 && p.TextConfirmations.Count==0);
    public static void InitializeNew(PreloadYearCapture capture, int month)
    {
        // An already stamped or non-fresh capture returns unchanged.
        if (Acknowledged(capture) || !Fresh(capture)) return;
        capture.TextContractsVersion = Version;
    }
    public static void Acknowledge(PreloadYearCapture capture, int month, IReadOnlyList<string> concepts, bool explicitlyConfirmed)
    {
        if (!explicitlyConfirmed) throw new ArgumentException("La confirmación requiere una elección expresa; no se modificó la captura.");
        // The match is exact, so ["ISR", "iva"] is rejected and nothing is written.
        if (month is < 1 or > 12 || concepts.Count == 0 || concepts.Any(c => c is not ("ISR" or "IVA"))) throw new ArgumentException("Periodo o conceptos de revisión inválidos.");
        var period = capture.Period(month);
        // Distinct writes each concept once, and an existing confirmation is overwritten with a
        // new timestamp.
        foreach (var concept in concepts.Distinct())
        {
            period.TextConfirmations[concept] = new(PreloadTextContracts.Version, DateTimeOffset.UtcNow, "Confirmación del recálculo por opciones o retenciones corregidas; no equivale a revisión fiscal.");
            period.Reviews.Remove(concept);
        }
    }
    public static string Notice(PreloadResult result)
    {
        // An empty string means there is nothing to show.
        if (result.TextContractChanges.Count == 0) return "";
        return "Captura anterior de " + result.Context.Taxpayer.Rfc + ", " + result.Context.Taxpayer.Period + ": cambió la determinación de "
            + string.Join(", ", result.TextContractChanges) + " al reconocer correctamente opciones, deducciones o retenciones. Importes y opciones originales conservados. Solo estos conceptos requieren confirmar el recálculo; los demás conservan sus revisiones. Abre Ver detalles para confirmar o mantenerlos pendientes. Guarda el expediente para conservar tu elección.";
    }
    internal static PreloadResult Apply(PreloadResult result, IReadOnlyDictionary<string,string> current, IReadOnlyDictionary<string,string> former, PreloadYearCapture capture) => result;
}
