/*
 * Loads a diagnostic script embedded in the assembly, strictly validates the JSON snapshot that
 * describes a calendar's date fields and day cells, and writes that snapshot to a new report file.
 * Parse is the single gate: it checks the status code, field order, counts and tag shapes, and
 * throws InvalidDataException on the first mismatch. Save runs every snapshot through Parse again
 * before creating any file, so nothing invalid is written. FieldIds is shared by both: it sets the
 * expected order of the two fields and the allowed values of NearFields.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Lectura pasiva del calendario público: fechas de dos campos conocidos y estructura ancestral acotada de los días.
/// </summary>
internal static class CiecCalendarDiagnostics
{
    internal static readonly string[] FieldIds =
    [
        "ctl00_MainContent_CldFechaInicial2_Calendario_text",
        "ctl00_MainContent_CldFechaFinal2_Calendario_text"
    ];

    /// <summary>
    /// Initialized with the class, so a missing resource fails type initialization and surfaces as
    /// a TypeInitializationException that wraps the InvalidDataException.
    /// </summary>
    internal static string Script { get; } = ReadScript();

    private static string ReadScript()
    {
        using var stream = typeof(CiecCalendarDiagnostics).Assembly.GetManifestResourceStream(
            "ControlCfdiFiscal.Services.CiecCalendarCapture.js")
            ?? throw new InvalidDataException("Falta el recurso de diagnóstico de calendario.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    internal sealed record Field(string Id, bool Present, string? Tag, bool TypeMatches, bool NameMatches,
        bool? Disabled, string? PublicDate);
    internal sealed record Node(string Tag, bool OwnOnclickFunction, bool HasInlineOnclick, bool Disabled,
        bool AriaDisabled, string[] InteractiveChildTags);
    internal sealed record Day(int DayNumber, Node[] Ancestry);
    internal sealed record Calendar(int Rows, string PublicMonth, string[] NearFields, int NumericLeafCount, Day[] Days);
    internal sealed record Snapshot(string Code, Field[] Fields, int NearbyTables, Calendar? Calendar);

    /// <summary>
    /// Unknown JSON properties and nesting deeper than 10 levels make deserialization throw a
    /// JsonException rather than being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        MaxDepth = 10,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    internal static Snapshot Parse(string json)
    {
        // The length is checked before deserializing, so oversized input is never parsed. The
        // smallest accepted text is two characters, such as "{}", and the largest is 32768.
        if (json.Length is < 2 or > 32 * 1024)
            throw new InvalidDataException("Diagnóstico de calendario fuera de límites.");

        var snapshot = JsonSerializer.Deserialize<Snapshot>(json, Options)
                       ?? throw new InvalidDataException("Diagnóstico de calendario ausente.");
        if (snapshot.Code is not ("ok" or "access" or "loading" or "calendar-field" or "calendar-shape"
                or "calendar-ambiguous" or "calendar-heading" or "calendar-controls")
            || snapshot.Fields is null || snapshot.Fields.Length is not (0 or 2)
            || snapshot.NearbyTables is < 0 or > 100)
            throw new InvalidDataException("Diagnóstico de calendario incompatible.");

        // Fields are matched by position, so the initial-date field must come first and the
        // final-date field second.
        for (var index = 0; index < snapshot.Fields.Length; index++)
        {
            var field = snapshot.Fields[index];
            // A PublicDate is accepted only if the element's type and name both matched and the
            // date is a four-digit year, two-digit month and two-digit day joined by hyphens.
            if (field is null
                || field.Id != FieldIds[index]
                || (field.Tag is not null && !TagSafe(field.Tag))
                || (field.PublicDate is not null
                    && (!field.TypeMatches || !field.NameMatches
                        || !DateOnly.TryParseExact(field.PublicDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out _))))
                throw new InvalidDataException("Campo de calendario incompatible.");
        }

        // En acceso o carga no debe haber campos.
        if (snapshot.Code is "access" or "loading" && snapshot.Fields.Length != 0)
            throw new InvalidDataException("Diagnóstico de acceso incompatible.");

        var calendar = snapshot.Calendar;
        // An "ok" result needs a calendar, both fields and exactly one nearby table. Other codes
        // may still carry a calendar, which is checked below.
        if (snapshot.Code == "ok" && (calendar is null || snapshot.Fields.Length != 2 || snapshot.NearbyTables != 1))
            throw new InvalidDataException("Calendario ausente.");

        if (calendar is not null)
        {
            // The heading must be a lowercase Spanish month name, a space and a year from 2000 to
            // 2099.
            var namedMonth = calendar.Rows is >= 5 and <= 9
                && Regex.IsMatch(calendar.PublicMonth ?? "", "^(enero|febrero|marzo|abril|mayo|junio|julio|agosto|septiembre|octubre|noviembre|diciembre) 20[0-9]{2}$",
                    RegexOptions.CultureInvariant)
                && calendar.NearFields is not null
                && calendar.NearFields.Length is >= 1 and <= 2;
            // The null-forgiving operators hold because a null NearFields makes namedMonth false,
            // which short-circuits before NearFields is read.
            if (!namedMonth
                || calendar.NearFields!.Distinct().Count() != calendar.NearFields!.Length
                || calendar.NearFields.Any(static id => !FieldIds.Contains(id))
                || calendar.NumericLeafCount is < 0 or > 120
                || calendar.Days is null || calendar.Days.Length > 31
                || calendar.Days.Length > calendar.NumericLeafCount)
                throw new InvalidDataException("Estructura de calendario incompatible.");
            foreach (var day in calendar.Days)
            {
                if (day is null || day.DayNumber is < 1 or > 31 || day.Ancestry is null
                    || day.Ancestry.Length is < 1 or > 4)
                    throw new InvalidDataException("Día incompatible.");
                // Each day keeps at most four ancestors, and each ancestor lists at most three
                // interactive children, each A, BUTTON or INPUT.
                foreach (var node in day.Ancestry)
                    if (node is null || !TagSafe(node.Tag) || node.InteractiveChildTags is null
                        || node.InteractiveChildTags.Length > 3
                        || node.InteractiveChildTags.Any(static t => t is not ("A" or "BUTTON" or "INPUT")))
                        throw new InvalidDataException("Nodo incompatible.");
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Accepts one to twenty characters that start with an uppercase letter, such as "TD".
    /// Lowercase names and null are rejected.
    /// </summary>
    private static bool TagSafe(string tag) => tag is not null && Regex.IsMatch(tag, "^[A-Z][A-Z0-9]{0,19}$", RegexOptions.CultureInvariant);

    internal static CiecCalendarInspectionResult Save(string output, string host, string code, Snapshot? snapshot = null)
    {
        if (snapshot is not null)
            snapshot = Parse(JsonSerializer.Serialize(snapshot, new JsonSerializerOptions(Options) { WriteIndented = false }));
        var path = SubmissionStoragePath.Check(Path.Combine(output, "Calendario-Portal-" + Guid.NewGuid().ToString("N") + ".json"));
        // CreateNew throws instead of overwriting, and the random GUID in the name makes a clash
        // unlikely.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The Scope text is fixed and saved with each report. A null snapshot is written as null.
        JsonSerializer.Serialize(stream, new
        {
            SchemaVersion = 1,
            AppVersion = CiecBuildIdentity.Version,
            CreatedUtc = DateTimeOffset.UtcNow,
            Host = host,
            Code = code,
            Scope = "Diagnóstico de lectura: fechas de dos campos públicos conocidos y metadatos acotados del calendario. Sin credenciales, tokens, código de handlers, href ni celdas fiscales. No ejecuta clic, consulta ni descarga; no valida el selector.",
            Snapshot = snapshot
        }, Options);
        return new CiecCalendarInspectionResult(path, code);
    }
}
