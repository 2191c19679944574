/*
 * Turns a SAT query history into Spanish display text: a summary of the latest attempt and one
 * table row per attempt. A failed latest attempt is reported as leaving the state unchanged and
 * points to any earlier response.
 */
namespace ControlCfdiFiscal.ViewModels;

using System.Globalization;

using ControlCfdiFiscal.Core;

public sealed record SatAttemptRow(
    string Started, string Completed, string Outcome, string State,
    string Code, string Cancelability, string Cancellation, string Efos);

public static class SatHistoryPresentation
{
    /// <summary>
    /// Converts to UTC with a fixed pattern and invariant culture, so 10:00 at offset -06:00 shows
    /// as 16:00:00 UTC whatever the machine locale.
    /// </summary>
    private static string Date(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    public static string Summary(SatQueryHistory? history)
    {
        SatQueryAttempt? attempt = history?.LatestAttempt;
        if (attempt is null) { return "No consultado: sin intentos registrados."; }
        if (attempt.Response is null)
        {
            string failure = $"Último intento fallido ({Date(attempt.CompletedUtc)}). Estado no actualizado. " +
                SatFailureMessages.Describe(attempt.Failure) + " ";
            // history cannot be null here because attempt was read from it.
            SatQueryAttempt? previous = history!.LastResponse;
            return failure + (previous is null
                ? "Sin respuesta anterior."
                : "Existe respuesta anterior del " + Date(previous.CompletedUtc) + "; no es una comprobación actual.");
        }
        return "Estado interpretado: " + history!.CurrentAssessment.DocumentState +
            $". Respuesta del {Date(attempt.CompletedUtc)}; no acredita vigencia posterior ni deducibilidad.";
    }

    public static IReadOnlyList<SatAttemptRow> Rows(SatQueryHistory? history)
    {
        if (history is null) { return []; }
        return [.. history.Attempts.Reverse().Select(attempt => new SatAttemptRow(
            Date(attempt.AttemptedUtc), Date(attempt.CompletedUtc),
            attempt.Response is null ? "Intento fallido" : "Respuesta recibida",
            ControlCfdiFiscal.Core.SatResponseInterpreter.Interpret(attempt).DocumentState.ToString(),
            attempt.Response?.Code ?? attempt.Failure ?? "",
            attempt.Response?.Cancelability ?? "",
            attempt.Response?.CancellationProcess ?? "",
            attempt.Response?.Efos ?? ""))];
    }
}
