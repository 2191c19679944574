/*
 * Validates a captured calendar diagnostics snapshot against the expected native date-picker
 * layout and writes calendar review results to disk. NativeContractMatches checks the two fields
 * and the calendar, calling NativeDayHandlerMatches for every day cell. SafeCode passes listed
 * result codes through and maps any other to "calendar-blocked". Save round-trips the snapshots
 * through JSON, then writes them with the steps and CiecBuildIdentity.Version to a new, uniquely
 * named file.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal sealed record CiecCalendarInspectionResult(string Path, string Code);
internal sealed record CiecCalendarDateReviewResult(
    string Path, string Code, bool Verified, int CompletedFields);
internal sealed record CiecCalendarReviewStep(
    string FieldId, string Target, string Before, string After, string Code, bool Verified);
internal sealed record CiecCalendarReviewContract(
    CiecCalendarDiagnostics.Snapshot Snapshot, string Path,
    ulong Navigation, DateTimeOffset CapturedAt);
internal static class CiecCalendarDateReview
{
     internal static bool NativeContractMatches(
         CiecCalendarDiagnostics.Snapshot? snapshot)
     {
         // A null snapshot fails here because its null Code is not "ok"; exactly two fields are
         // required, each present with matching type and name.
         if (snapshot?.Code != "ok" || snapshot.Fields?.Length != 2 ||
             snapshot.Fields.Any(f => f is null || !f.Present ||
                 !f.TypeMatches || !f.NameMatches))
             return false;
         var calendar = snapshot.Calendar;
         // Exactly one near field and a non-null day list are required.
         if (calendar is null ||
             calendar.NearFields?.Length != 1 || calendar.Days is null)
             return false;
         var names = new[]
         {
             "enero","febrero","marzo","abril","mayo","junio","julio",
             "agosto","septiembre","octubre","noviembre","diciembre"
         };
         // PublicMonth must be "<lowercase month name> <year>", e.g. "febrero 2024"; a capitalised
         // name gives IndexOf -1, so monthIndex 0 rejects it.
         var month = (calendar.PublicMonth ?? "").Split(' ');
         if (month.Length != 2 || !int.TryParse(month[1], out int visibleYear) ||
             visibleYear is < 2022 or > 2100) return false;
         var monthIndex = Array.IndexOf(names, month[0]) + 1;
         if (monthIndex < 1) return false;
         // For "febrero 2024" this is 29, so the calendar needs 29 numeric leaves and 29 days,
         // each numbered 1 to 29.
         int expected = DateTime.DaysInMonth(visibleYear, monthIndex);
         if (calendar.NumericLeafCount != expected ||
             calendar.Days.Length != expected ||
             !calendar.Days.All(d => d is not null &&
                 d.DayNumber >= 1 && d.DayNumber <= expected &&
                 NativeDayHandlerMatches(d)))
             return false;
         // With exactly expected entries, all in range, a distinct count equal to expected means
         // each day number appears once, with no gaps or duplicates.
         return calendar.Days.Select(d => d.DayNumber).Distinct().Count() == expected;
     }

     private static bool NativeDayHandlerMatches(
         CiecCalendarDiagnostics.Day day)
     {
         var ancestry = day.Ancestry;
         if (ancestry is null || ancestry.Length == 0)
             return false;
         // A plain, enabled DIV wrapper without its own handler or interactive children is skipped
         // in favour of its parent, if there is one.
         var clickable = ancestry[0];
         if (clickable?.Tag == "DIV" && !clickable.OwnOnclickFunction &&
             !clickable.HasInlineOnclick && !clickable.Disabled &&
             !clickable.AriaDisabled &&
             clickable.InteractiveChildTags?.Length == 0 && ancestry.Length >= 2)
             clickable = ancestry[1];
         // The chosen element must be a TD with its own onclick function, enabled, and with an
         // empty (not null) interactive-child list.
         return clickable?.Tag == "TD" && clickable.OwnOnclickFunction &&
             !clickable.Disabled && !clickable.AriaDisabled &&
             clickable.InteractiveChildTags?.Length == 0;
     }

    internal static string SafeCode(string code) => code is
        "calendar-field" or "calendar-shape" or "calendar-close" or
        "calendar-arrow" or "calendar-date" or "calendar-ambiguous" or
        "journal-incomplete" or "calendar-obscured" or "calendar-callback" or
        "calendar-dispatch" or "calendar-changed" or "calendar-handler" or
        "calendar-trigger" or "calendar-timeout" or "calendar-script" or
        "calendar-action" or "calendar-day" or "access" or "loading"
        ? code : "calendar-blocked";

    internal static string Save(
        string output, string host, string code, string? contractFile,
        string? startedFile, CiecCalendarDiagnostics.Snapshot? before,
        CiecCalendarDiagnostics.Snapshot? after,
        IReadOnlyList<CiecCalendarReviewStep> steps)
    {
        // Each snapshot is serialized and parsed back, so what gets written is what
        // CiecCalendarDiagnostics.Parse yields from its JSON form.
        if (before is not null)
            before = CiecCalendarDiagnostics.Parse(
                JsonSerializer.Serialize(before));
        if (after is not null)
            after = CiecCalendarDiagnostics.Parse(
                JsonSerializer.Serialize(after));
        // The "N" GUID format gives 32 hex digits without hyphens; the combined path goes through
        // SubmissionStoragePath.Check before it is opened.
        var path = SubmissionStoragePath.Check(Path.Combine(
            output, "Calendario-Seleccion-" + Guid.NewGuid().ToString("N") + ".json"));
        // CreateNew throws if the file already exists instead of overwriting it.
        using var stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, new
        {
            version = 1, software = CiecBuildIdentity.Version,
            createdUtc = DateTimeOffset.UtcNow, host, code,
            verified = code == "verified",
            contractFile = contractFile is null ? null : Path.GetFileName(contractFile),
            startedFile = startedFile is null ? null : Path.GetFileName(startedFile),
            note = "Selección aislada de fechas públicas. No envía " +
                "Buscar, solicitudes ni descargas y no acredita el " +
                "filtro del servidor. Conservar el primer bloqueo y " +
                "los extremos ya modificados.",
            steps, before, after
        }, new JsonSerializerOptions { WriteIndented = true, MaxDepth = 16 });
        // Asks the OS to push buffered data to storage before the path is returned.
        stream.Flush(flushToDisk: true);
        return path;
    }
}
