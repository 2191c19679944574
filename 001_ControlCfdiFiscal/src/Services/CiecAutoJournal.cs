/*
 * Keeps a JSON journal of automated download requests for one RFC, period and direction in the
 * output folder. Load starts a fresh journal when none exists. Otherwise it reads the saved one
 * and checks it strictly, throwing CiecAutoPause on any mismatch, damage or out-of-range request,
 * so nothing is re-requested by assumption. Save writes through a temporary file that replaces the
 * journal, then refreshes the automation summary on files.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Services;

internal sealed class CiecAutoJournal
{
    [JsonRequired] public int Schema { get; set; } = 1;
    public string Version { get; set; } = CiecBuildIdentity.Version;
    [JsonRequired] public string Rfc { get; set; } = "";
    [JsonRequired] public DateTime From { get; set; }
    [JsonRequired] public DateTime To { get; set; }
    [JsonRequired] public string Direction { get; set; } = "";
    public int IntervalsQueried { get; set; }
    public bool CoverageConfirmed { get; set; }
    public string Status { get; set; } = "Pendiente";
    [JsonRequired] public List<CiecAutoRequest> Requests { get; set; } = new();

    internal static CiecAutoJournal Load(CiecFiles files)
    {
        var path = SubmissionStoragePath.Check(Path.Combine(files.Output, "Automatizacion-CIEC.json"));
        // A new journal takes its RFC, dates and direction from the context, so the checks in a
        // later Load match it.
        if (!File.Exists(path)) return new CiecAutoJournal { Rfc = files.Context.Rfc, From = files.Context.From, To = files.Context.To, Direction = files.Context.DirectionLabel };
        CiecAutoJournal result;
        var size = new FileInfo(path).Length;
        // Size is checked before reading: under 2 bytes cannot hold a JSON object, and the 8 MiB
        // cap is the same one Save enforces.
        if (size < 2 || size > 8L * 1024 * 1024) throw new CiecAutoPause("Registro automático fuera de límites; conserva la tarea para revisión.");
        try
        { result = JsonSerializer.Deserialize<CiecAutoJournal>(File.ReadAllBytes(path), new JsonSerializerOptions { MaxDepth = 12 }) ?? throw new InvalidDataException(); }
        catch (JsonException) { throw new CiecAutoPause("El registro de solicitudes está incompleto o dañado. Se conserva sin crear ni repetir solicitudes.", "journal-incomplete"); }
        // The journal must match this reception's RFC, From, To and direction exactly, and it may
        // hold at most 2000 requests.
        if (result.Schema != 1 || result.Rfc != files.Context.Rfc || result.From != files.Context.From || result.To != files.Context.To || result.Direction != files.Context.DirectionLabel || result.IntervalsQueried < 0 || result.Requests == null || result.Requests.Count > 2000) throw new CiecAutoPause("El registro automático no corresponde a RFC, periodo y sentido de esta recepción.");
        // Each request needs 1–2000 UUIDs that parse as GUIDs and are distinct ignoring case,
        // valid folios, a slice inside the journal range with From not after To, page 0–100, and
        // one of five known states.
        foreach (var r in result.Requests)
            if (r == null || r.StartedLocal == default || r.Uuids == null || r.Uuids.Length < 1 || r.Uuids.Length > 2000 || r.Uuids.Any(u => !Guid.TryParse(u, out _)) || r.Uuids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != r.Uuids.Length || r.BaselineFolios == null || r.BaselineFolios.Length > 500 || r.BaselineFolios.Any(f => !ValidFolio(f)) || r.Folio != null && !ValidFolio(r.Folio) || r.Slice == null || r.Slice.From < result.From || r.Slice.To > result.To || r.Slice.From > r.Slice.To || r.Page < 0 || r.Page > 100 || r.DownloadAttempts < 0 || r.State is not ("MayHaveBeenSubmitted" or "Pending" or "Received" or "Partial" or "NotSubmitted")) throw new CiecAutoPause("Solicitud guardada incompatible; no se vuelve a solicitar por suposición.");
        return result;
    }

    /// <summary>
    /// Allows 6 to 64 letters, digits or hyphens, so "ABC-123" passes, "ABC12" is too short, and
    /// null fails.
    /// </summary>
    internal static bool ValidFolio(string value) => value != null && Regex.IsMatch(value, "^[A-Za-z0-9-]{6,64}$");
    internal void Save(CiecFiles files)
    {
        Version = CiecBuildIdentity.Version;
        // CoverageConfirmed is always written as false, which matches the unconfirmed coverage
        // text in the summary.
        CoverageConfirmed = false;
        var path = SubmissionStoragePath.Check(Path.Combine(files.Output, "Automatizacion-CIEC.json"));
        // The temporary file gets a unique name in the same folder as the journal.
        var temporary = SubmissionStoragePath.Check(Path.Combine(files.Output, $"{Guid.NewGuid():N}.tmp"));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this, new JsonSerializerOptions { WriteIndented = true });
        if (bytes.Length > 8L * 1024 * 1024) throw new CiecAutoPause("El registro alcanzó su límite local; se conserva la tarea sin nuevas solicitudes.");
        try
        {
            // CreateNew fails if the file already exists, and Flush(true) pushes the bytes to disk
            // before the rename.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Registered requests are those not in NotSubmitted; reconciled packages are those in
        // Received.
        files.AutomationSummary = $"Intervalos consultados {IntervalsQueried}; solicitudes registradas {Requests.Count(r => r.State != "NotSubmitted")}; paquetes conciliados por UUID {Requests.Count(r => r.State == "Received")}. {Status} Cobertura SAT sin confirmar.";
    }
}
