/*
 * Keeps one state-tax capture per RFC and fiscal year as a file made of a fixed header followed by
 * JSON encrypted with Windows DPAPI for the current user. The RFC and year are added as entropy,
 * so the file only decrypts for that same pair. Load and LoadFrom check the header and size,
 * decrypt and deserialize the JSON, validate it against the profile, and record a SHA-256 hash of
 * the raw file. Save compares that hash with the file currently on disk, so it refuses to
 * overwrite a file that changed since it was loaded. It then writes a temporary file and moves it
 * over the target.
 */
using ControlCfdiFiscal.Core.StateTaxes;
using ControlCfdiFiscal.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

public sealed class StateTaxCaptureStore
{
    /// <summary>
    /// The header is 7 bytes, so the minimum length of 8 checked on load requires at least one
    /// encrypted byte after it.
    /// </summary>
    private static readonly byte[] Magic = "PCESTV1"u8.ToArray();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 32 };
    private readonly string root;
    /// <summary>
    /// The root folder is the explicit base folder, then the QA session's store root, then a folder
    /// under local application data.
    /// </summary>
    public StateTaxCaptureStore(string? baseFolder = null) =>
        root = baseFolder ?? LocalQaSession.Current?.StoreRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControlCfdiFiscal", "PrecargaEstatal");

    /// <summary>
    /// Used as DPAPI entropy: a file saved for one RFC and year fails to decrypt when it is loaded
    /// with a profile for a different RFC or year.
    /// </summary>
    private static byte[] Purpose(TaxpayerProfile p) => System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal Precarga estatal v1 | " + p.Rfc + " | " + p.Year);
    public string FilePath(TaxpayerProfile p)
    {
        var error = p.Validate(); if (error != null) throw new ArgumentException(error);
        return Path.Combine(root, p.Rfc, p.Year + ".cfprecargaestatal");
    }
    public StateTaxYearCapture Load(TaxpayerProfile p) => File.Exists(FilePath(p)) ? LoadFrom(p, FilePath(p)) : new StateTaxYearCapture { Rfc = p.Rfc, Year = p.Year };
    public StateTaxYearCapture LoadFrom(TaxpayerProfile p, string selectedPath)
    {
        // Called only for its profile validation, which throws ArgumentException before any file
        // is read.
        FilePath(p);
        var path = Path.GetFullPath(selectedPath);
        if (!path.EndsWith(".cfprecargaestatal", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Selecciona un expediente estatal .cfprecargaestatal.");
        if (!File.Exists(path)) throw new FileNotFoundException("Expediente estatal no encontrado.", path);
        var bytes = File.ReadAllBytes(path);
        // The limit 5_242_880 is 5 × 1024 × 1024 bytes, and the same cap is applied on save.
        if (bytes.Length < 8 || bytes.Length > 5_242_880 || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new ArgumentException("Formato estatal incompatible; no se sobrescribe.");
        var payload = ProtectedData.Unprotect(bytes.AsSpan(Magic.Length).ToArray(), Purpose(p), DataProtectionScope.CurrentUser);
        try
        {
            var value = JsonSerializer.Deserialize<StateTaxYearCapture>(payload, Json)
                ?? throw new ArgumentException("Expediente estatal vacío.");
            // The hash covers the whole file, header included, which is the same form that Save
            // hashes for its comparison.
            Validate(p, value); value.LoadedFileSha256 = Convert.ToHexString(SHA256.HashData(bytes)); return value;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    public void Save(TaxpayerProfile p, StateTaxYearCapture value)
    {
        Validate(p, value);
        var path = FilePath(p);
        // A missing file hashes as an empty string, so the capture must carry an empty
        // LoadedFileSha256 to create the file.
        var current = File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";
        if (current != value.LoadedFileSha256)
            throw new IOException("El expediente estatal cambió: recupéralo antes de guardar. No se sobrescribió.");
        var raw = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        byte[] file;
        try { file = Magic.Concat(ProtectedData.Protect(raw, Purpose(p), DataProtectionScope.CurrentUser)).ToArray(); }
        finally { CryptographicOperations.ZeroMemory(raw); }
        // The size is checked after encryption because the header and DPAPI output make the file
        // larger than the JSON.
        if (file.Length > 5_242_880) throw new ArgumentException("Expediente estatal supera 5 MB.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits in the same folder as the target and has a unique name on each
        // call, so concurrent saves do not collide.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, file);
            // The file is hashed again just before the move to catch a write by someone else
            // during serialization and the temporary write.
            var latest = File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";
            if (latest != current) throw new IOException("El expediente estatal cambió durante el guardado; no se sobrescribió.");
            // The new file's hash is stored on the capture so that a later Save from the same
            // object passes the check above.
            File.Move(temp, path, true); value.LoadedFileSha256 = Convert.ToHexString(SHA256.HashData(file));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void Validate(TaxpayerProfile p, StateTaxYearCapture value)
    {
        // The RFC is compared without regard to case, while the year and format version must match
        // exactly.
        if (value.FormatVersion != 1 || !value.Rfc.Equals(p.Rfc, StringComparison.OrdinalIgnoreCase) || value.Year != p.Year) throw new ArgumentException("Expediente estatal de otro RFC, ejercicio o formato.");
        // Site IDs must be unique and non-empty, and a non-empty state must be one of the names in
        // StateTaxStates.
        if (value.Sites.Count > 200 || value.Periods.Count > 12 || value.Sites.Select(x => x.Id).Distinct().Count() != value.Sites.Count ||
            value.Sites.Any(x => x.Id == Guid.Empty || x.Name.Length > 150 || x.State.Length > 40 || x.Municipality.Length > 100 ||
            (x.State.Length > 0 && !StateTaxStates.Contains(x.State)))) throw new ArgumentException("Establecimientos estatales fuera de límites.");
        var sites = value.Sites.Select(x => x.Id).ToHashSet();
        var invalid = value.Periods.Any(entry =>
        {
            // Each dictionary key is a month from 1 to 12 and must equal the Month stored in its
            // period.
            var (month, period) = entry;
            return month is < 1 or > 12 || period.Month != month || period.OwnerProfile.Length > 30 ||
                   (period.SelectedSiteId is { } selected && !sites.Contains(selected));
        }) ||
            value.Periods.Any(static entry =>
            {
                var period = entry.Value;
                return period.IshFinalManual is < 0m or > 1_000_000_000_000m;
            }) ||
            value.Periods.Any(static entry => entry.Value.OwnerProfile.Length > 0 && !new[] { "PM601", "RESICO-PF", "RESICO-PM", "PF612", "PF625", "PF606" }.Contains(entry.Value.OwnerProfile)) ||
            value.Periods.Values.Any(period => period.Allocations.Count > 5000 || period.Allocations.Any(x => x.SourceKey.Length is > 180 or 0 || !sites.Contains(x.SiteId) || x.Amount is < 0m or > 1_000_000_000_000m ||
                x.PlatformWithheld is < 0m or > 1_000_000_000_000m || x.Channel.Length > 50 || x.LodgingType.Length > 60 || x.Note.Length > 2000 || x.PlatformEvidenceUuid.Length > 70 || x.EconomicEventId.Length > 100 || x.Responsible.Length > 30) ||
                period.Allocations.GroupBy(x => (x.SourceKey, x.SiteId)).Any(x => x.Count() > 1) ||
                period.IsnModes.Any(x => !sites.Contains(x.Key) || x.Value.Length > 40) ||
                period.DeductionsConfirmed.Any(x => !StateTaxStates.Contains(x)) ||
                period.SpecialRequests.Any(x => !sites.Contains(x.Key) || x.Value.Length > 200) ||
                period.Adjustments.Count > 500 || period.Adjustments.Select(x => x.Id).Distinct().Count() != period.Adjustments.Count ||
                period.Adjustments.Any(x => x.Id == Guid.Empty || !sites.Contains(x.SiteId) || x.Amount is < -1_000_000_000_000m or > 1_000_000_000_000m ||
                    x.OriginalEventId.Length > 100 || x.OriginalPeriod.Length > 7 || x.LodgingType.Length > 60 || x.Reason.Length > 1000 || x.Evidence.Length > 1000) ||
                period.IsnPayments.Any(x => !sites.Contains(x.Key) || x.Value is < 0m or > 1_000_000_000_000m) ||
                period.IshPayments.Any(x => !sites.Contains(x.Key) || x.Value is < 0m or > 1_000_000_000_000m) ||
                period.NoPayrollConfirmed.Any(x => !sites.Contains(x)) || period.NoLodgingConfirmed.Any(x => !sites.Contains(x)));
        // All period checks fold into one flag, so any single breach rejects the whole capture
        // with one message.
        if (invalid) throw new ArgumentException("Capturas estatales fuera de límites o asignación duplicada.");
    }
}
