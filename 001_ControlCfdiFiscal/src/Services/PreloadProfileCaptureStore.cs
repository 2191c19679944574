/*
 * Keeps one yearly capture per taxpayer RFC, year and non-601 profile as a file made of a fixed
 * eight-byte header followed by a Windows DPAPI blob bound to the current user. It also keeps a
 * separate registry that names which profile is responsible for VAT for that RFC and year. Loads
 * record a SHA-256 of the raw file, and saves compare against it, so a file changed by someone
 * else is not overwritten. Registry changes and saves take a named mutex per root, RFC and year.
 * When the responsible profile changes, loaded or saved captures have their reviews and VAT
 * confirmations cleared through RefreshVatOwner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using ControlCfdiFiscal.Core.PreloadProfiles;
namespace ControlCfdiFiscal.Services;
public sealed class PreloadProfileCaptureStore
{
    /// <summary>
    /// LoadFrom rejects any file whose first eight bytes differ from these, and SaveTo writes them
    /// in front of every ciphertext.
    /// </summary>
    private static readonly byte[] Magic = "PCPROFV1"u8.ToArray();
    /// <summary>
    /// MaxDepth 32 limits nesting when deserializing the capture and owner JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 32 };
    private readonly string root;
    /// <summary>
    /// The root comes from an explicit folder first, then the current QA session's store root, then
    /// a folder under local application data.
    /// </summary>
    public PreloadProfileCaptureStore(string? baseFolder = null) => root = baseFolder ?? LocalQaSession.Current?.StoreRoot ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ControlCfdiFiscal", "PrecargaPerfiles");
    /// <summary>
    /// This is passed to DPAPI as optional entropy, so a file decrypts only with the same profile
    /// key, RFC and year it was saved with; any other context makes Unprotect throw.
    /// </summary>
    private static byte[] Purpose(PreloadContext c) => Encoding.UTF8.GetBytes("ControlCfdiFiscal Precarga perfiles v1 | " + c.Key + " | " + c.Taxpayer.Rfc + " | " + c.Taxpayer.Year);
    /// <summary>
    /// Other methods call this only to validate the context and reject Pm601, and discard the
    /// returned path.
    /// </summary>
    public string FilePath(PreloadContext c) { c.Validate(); if (c.Profile == PreloadProfile.Pm601) throw new ArgumentException("601 conserva su expediente existente."); return Path.Combine(root, c.Key, c.Taxpayer.Rfc, c.Taxpayer.Year + ".cfprecargaperfil"); }
    /// <summary>
    /// When no file exists, a fresh capture is returned with the current VAT owner key already
    /// filled in.
    /// </summary>
    public PreloadYearCapture Load(PreloadContext c) => !File.Exists(FilePath(c)) ? new() { Rfc = c.Taxpayer.Rfc, Year = c.Taxpayer.Year, Profile = c.Profile, VatOwnerKey = ReadVatOwner(c) } : LoadFrom(c, FilePath(c));
    public PreloadYearCapture LoadFrom(PreloadContext c, string selectedPath)
    {
        // The discarded FilePath call validates the context before anything is read from the
        // user-chosen path.
        FilePath(c); var path = Path.GetFullPath(selectedPath);
        if (!path.EndsWith(".cfprecargaperfil", System.StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Selecciona un expediente .cfprecargaperfil.");
        if (!File.Exists(path)) throw new FileNotFoundException("Expediente seleccionado no encontrado.", path);
        var fileLength = new FileInfo(path).Length;
        // The 9-byte minimum guarantees the header plus at least one ciphertext byte. The 5 MB
        // maximum is the same limit SaveTo enforces.
        if (fileLength is < 9 or > 5 * 1024 * 1024) throw new ArgumentException("Tamaño de expediente inválido.");
        var bytes = File.ReadAllBytes(path);
        if (!bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new ArgumentException("Formato incompatible; no se convierte ni sobrescribe.");
        byte[] p = ProtectedData.Unprotect(bytes.AsSpan(Magic.Length).ToArray(), Purpose(c), DataProtectionScope.CurrentUser);
        try
        {
            var cap = JsonSerializer.Deserialize<PreloadYearCapture>(p, Json) ?? throw new ArgumentException("Expediente vacío.");
            // The hash covers the whole raw file, header included, and SaveTo later compares it
            // against the file on disk. RefreshVatOwner may also change the capture before it is
            // returned.
            PreloadCaptureWorkflow.Validate(cap, c); cap.LoadedFileSha256 = Convert.ToHexString(SHA256.HashData(bytes)); RefreshVatOwner(c, cap); return cap;
        }
        finally { CryptographicOperations.ZeroMemory(p); }
    }
    /// <summary>
    /// The default path allows no mismatch, so an absent file saves only if LoadedFileSha256 is an
    /// empty string.
    /// </summary>
    public void Save(PreloadContext c, PreloadYearCapture y) => SaveTo(c, y, FilePath(c), false);
    /// <summary>
    /// A user-chosen path skips the first hash comparison, but the check made just before the move
    /// still applies.
    /// </summary>
    public void SaveTo(PreloadContext c, PreloadYearCapture y, string selectedPath) => SaveTo(c, y, selectedPath, true);
    private void SaveTo(PreloadContext c, PreloadYearCapture y, string selectedPath, bool allowNewPath)
    {
        // The gate is held for the whole save so the VAT owner cannot change between the check
        // below and the write.
        using var ownerGate = OwnerGate(c);
        RefreshVatOwner(c, y);
        // Only the responsible profile may save positive VAT credit applications.
        if (y.VatCredits.Any(v => v.Applications.Any(a => a.Amount > 0)) && y.VatOwnerKey != c.Key) throw new ArgumentException("Este perfil no es responsable IVA. Conservar expediente y revisar sus aplicaciones antes de guardar: " + FilePath(c));
        PreloadCaptureWorkflow.Validate(y, c); FilePath(c);
        string path = Path.GetFullPath(selectedPath);
        if (!path.EndsWith(".cfprecargaperfil", System.StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Guarda un expediente .cfprecargaperfil.");
        // An absent file hashes to an empty string here.
        string expected = File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";
        if (expected != y.LoadedFileSha256 && !allowNewPath) throw new IOException("El expediente seleccionado cambió o contiene otra versión; recupéralo antes de sobrescribir. No se sobrescribió.");
        var payload = JsonSerializer.SerializeToUtf8Bytes(y, Json); byte[] protectedData; try { protectedData = ProtectedData.Protect(payload, Purpose(c), DataProtectionScope.CurrentUser); } finally { CryptographicOperations.ZeroMemory(payload); }
        var data = Magic.Concat(protectedData).ToArray(); if (data.Length > 5 * 1024 * 1024) throw new ArgumentException("Expediente supera 5 MB.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target so the move replaces it whole. The finally
        // block removes leftovers if a step fails.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, data);
            // The file is hashed again just before the move to catch a change made after the first
            // hash was taken.
            string current = File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";
            if (current != expected) throw new IOException("Cambió durante guardado; no se sobrescribió."); File.Move(temp, path, true);
            // Updating the hash lets the same object pass the next Save without being reloaded.
            y.LoadedFileSha256 = Convert.ToHexString(SHA256.HashData(data));
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// The registry lives outside every profile folder and is keyed only by RFC and year, so all
    /// profiles of a taxpayer share one file.
    /// </summary>
    private string OwnerPath(PreloadContext c) { c.Validate(); return Path.Combine(root, "_IVA_RFC", c.Taxpayer.Rfc, c.Taxpayer.Year + ".ivaowner"); }
    /// <summary>
    /// The entropy leaves out the profile key so that any profile's context can decrypt the shared
    /// record.
    /// </summary>
    private static byte[] OwnerPurpose(PreloadContext c) => Encoding.UTF8.GetBytes("Precarga IVA responsable único | " + c.Taxpayer.Rfc + " | " + c.Taxpayer.Year);
    /// <summary>
    /// An empty string means no profile has claimed VAT.
    /// </summary>
    public string ReadVatOwner(PreloadContext c) => ReadOwner(c)?.Key ?? "";
    /// <summary>
    /// Only the first claim writes a record. A repeat claim by the owner returns without change,
    /// and a claim by another profile throws. FileMode.CreateNew makes the write fail if a record
    /// appears after the read.
    /// </summary>
    public void ClaimVatOwner(PreloadContext c, string support)
    {
        using var ownerGate = OwnerGate(c);
        if (string.IsNullOrWhiteSpace(support)) throw new ArgumentException("Soporte externo de integración única IVA requerido.");
        string current = ReadVatOwner(c);
        if (current == c.Key) return;
        if (current.Length > 0) throw new ArgumentException("IVA ya se integra en " + current + "; conservar un solo perfil responsable para este RFC/ejercicio.");
        string path = OwnerPath(c); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var info = new VatOwner(c.Taxpayer.Rfc, c.Taxpayer.Year, c.Key, support, System.DateTimeOffset.UtcNow);
        var payload = JsonSerializer.SerializeToUtf8Bytes(info); try { var data = ProtectedData.Protect(payload, OwnerPurpose(c), DataProtectionScope.CurrentUser); using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); stream.Write(data); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    /// <summary>
    /// Returns null when no record exists. Records over 512 KB, or whose contents fail the checks,
    /// throw instead of being trusted.
    /// </summary>
    private VatOwner? ReadOwner(PreloadContext c) { string path = OwnerPath(c); if (!File.Exists(path)) return null; if (new FileInfo(path).Length > 512 * 1024) throw new ArgumentException("Registro de responsable IVA inválido: " + path);
        // The key must equal the key of some non-601 profile for this taxpayer, the support must
        // not be blank, and there may be at most 100 changes.
        var b = ProtectedData.Unprotect(File.ReadAllBytes(path), OwnerPurpose(c), DataProtectionScope.CurrentUser); try { var o = JsonSerializer.Deserialize<VatOwner>(b, Json) ?? throw new ArgumentException("Registro IVA vacío."); if (o.Rfc != c.Taxpayer.Rfc || o.Year != c.Taxpayer.Year || !Enum.GetValues<PreloadProfile>().Where(p => p != PreloadProfile.Pm601).Any(p => new PreloadContext(c.Taxpayer, p).Key == o.Key) || string.IsNullOrWhiteSpace(o.Support) || (o.Changes?.Count ?? 0) > 100) throw new ArgumentException("Registro de responsable IVA no corresponde."); return o; }
        finally { CryptographicOperations.ZeroMemory(b); } }
    /// <summary>
    /// WaitOne(0) does not wait, so a second caller fails at once instead of blocking. An abandoned
    /// mutex counts as acquired. The scope is hashed so any RFC or root gives a valid mutex name.
    /// </summary>
    private IDisposable OwnerGate(PreloadContext c)
    {
        c.Validate(); if (c.Profile == PreloadProfile.Pm601) throw new ArgumentException("601 no participa de este registro.");
        string scope = Path.GetFullPath(root) + "|" + c.Taxpayer.Rfc + "|" + c.Taxpayer.Year;
        var mutex = new Mutex(false, @"Local\PrecargaIVA." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));
        try
        {
            bool entered; try { entered = mutex.WaitOne(0); } catch (AbandonedMutexException) { entered = true; }
            if (!entered) throw new IOException("Otro guardado/revisión IVA está en curso para este RFC/ejercicio. Reintentar cuando termine.");
            return new OwnerGateLease(mutex);
        }
        catch { mutex.Dispose(); throw; }
    }
    /// <summary>
    /// Dispose must run on the thread that acquired the mutex, because ReleaseMutex throws on any
    /// other thread.
    /// </summary>
    private sealed class OwnerGateLease(Mutex mutex) : IDisposable { public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); } }
    /// <summary>
    /// Records written by ClaimVatOwner have an empty Revision. CorrectVatOwner sets a new GUID
    /// each time.
    /// </summary>
    private sealed record VatOwner(string Rfc, int Year, string Key, string Support, System.DateTimeOffset At, string Revision = "", IReadOnlyList<VatOwnerChange>? Changes = null);
    public bool RefreshVatOwner(PreloadContext c, PreloadYearCapture y)
    {
        var owner = ReadOwner(c); y.VatOwnerKey = owner?.Key ?? ""; if (owner is null) return false;
        // A record without a revision gets a marker built from its key, so a change of key still
        // yields a new marker.
        string before = owner.Revision.Length == 0 ? "V33:" + owner.Key : owner.Revision;
        // If the latest revision entry in the history already equals this marker, the capture was
        // already invalidated and nothing changes.
        if (y.History.LastOrDefault(h => h.Field == "Responsable IVA revisión")?.Value == before) return false;
        // One history entry is needed per period with a confirmed consolidated VAT choice, plus
        // one marker. For example, 4990 entries plus 12 confirmed periods plus 1 gives 5003, which
        // throws.
        if (y.History.Count + 1 + y.Periods.Values.Count(p => p.Choices.GetValueOrDefault("VatConsolidated", "").Length > 0) > 5000) throw new ArgumentException("Historial sin espacio para invalidar revisiones IVA. Conservar y revisar expediente: " + FilePath(c));
        // The logged reason is the latest change's reason and support, or the original support
        // when there has been no change.
        var lastChange = owner.Changes?.LastOrDefault(); string changed = lastChange is null ? owner.Support : lastChange.Reason + "; " + lastChange.Support;
        foreach (var period in y.Periods.Values)
        {
            period.Reviews.Clear(); period.SourceFingerprint = "";
            if (period.Choices.TryGetValue("VatConsolidated", out var previous) && previous.Length > 0)
            {
                PreloadCaptureWorkflow.Log(y, period.Month, "IVA consolidado por revisar", previous, "Confirmación anterior conservada en historial", changed);
                period.Choices["VatConsolidated"] = "";
            }
        }
        PreloadCaptureWorkflow.Log(y, c.Taxpayer.Month, "Responsable IVA revisión", before, "Revisiones invalidadas; cifras y lotes conservados. Responsable: " + owner.Key, changed);
        return true;
    }
    /// <summary>
    /// Checks every saved non-601 profile file and every opened capture for this RFC and year. It
    /// lists the affected files and blocks every credit already applied before the year or inside
    /// it.
    /// </summary>
    public VatOwnerInspection InspectVatOwner(PreloadContext c, IReadOnlyList<PreloadOpenCapture>? opened = null) { c.Validate(); var affected = new List<string>(); var blocks = new List<VatOwnerBlock>();
        void Inspect(PreloadContext candidate, PreloadYearCapture y, string file)
        { PreloadCaptureWorkflow.Validate(y, candidate); affected.Add(file); if (y.History.Count + 1 + y.Periods.Values.Count(p => p.Choices.GetValueOrDefault("VatConsolidated", "").Length > 0) > 5000) throw new ArgumentException("Historial sin espacio para la revisión; conservar expediente: " + file);
            foreach (var credit in y.VatCredits)
            {
                if (credit.PreviouslyApplied > 0) blocks.Add(new(candidate.Key, file, credit.OriginPeriod, "anterior al ejercicio", credit.PreviouslyApplied));
                foreach (var use in credit.Applications.Where(a => a.Amount > 0)) blocks.Add(new(candidate.Key, file, credit.OriginPeriod, $"{y.Year}-{use.Month:00}", use.Amount));
            }
        }
        foreach (PreloadProfile profile in Enum.GetValues<PreloadProfile>().Where(p => p != PreloadProfile.Pm601))
        {
            var candidate = new PreloadContext(new(c.Taxpayer.Rfc, PreloadContext.Kind(profile), c.Taxpayer.Year, c.Taxpayer.Month), profile);
            string file = Path.Combine(root, candidate.Key, c.Taxpayer.Rfc, c.Taxpayer.Year + ".cfprecargaperfil");
            if (File.Exists(file))
            {
                // Load runs RefreshVatOwner on its in-memory copy only, and nothing is saved here.
                // Read, crypto and format errors are rethrown as one IOException that names the
                // file.
                try { Inspect(candidate, Load(candidate), file); }
                catch (Exception ex) when (ex is IOException or ArgumentException or CryptographicException or JsonException) { throw new IOException("No se puede revisar este expediente; no se rectificó IVA. Recuperar/revisar sin borrar: " + file + ". " + ex.Message, ex); }
            }
        }
        // Opened captures are included so unsaved edits are inspected too. Their label differs
        // from the saved path, so both appear in the affected list.
        foreach (var current in opened ?? [])
            if (current.Context.Taxpayer.Rfc == c.Taxpayer.Rfc && current.Context.Taxpayer.Year == c.Taxpayer.Year && current.Context.Profile != PreloadProfile.Pm601)
                Inspect(current.Context, current.Capture, FilePath(current.Context) + " (abierto; incluye cambios sin guardar)");
        return new(ReadVatOwner(c), c.Key, [.. affected.Distinct()], [.. blocks.Distinct()]);
    }
    /// <summary>
    /// Reason and support must each be non-blank and at most 4000 characters.
    /// </summary>
    public VatOwnerInspection CorrectVatOwner(PreloadContext c, string reason, string support, IReadOnlyList<PreloadOpenCapture>? opened = null)
    {
        if (string.IsNullOrWhiteSpace(reason) || string.IsNullOrWhiteSpace(support) || reason.Length > 4000 || support.Length > 4000) throw new ArgumentException("Rectificación requiere motivo y soporte documental.");
        using var ownerGate = OwnerGate(c);
        // The inspection runs even when this profile already owns VAT, so an unreadable file still
        // throws.
        var inspection = InspectVatOwner(c, opened); var current = ReadOwner(c); if (current?.Key == c.Key) return inspection;
        if (inspection.Blocks.Count > 0) throw new ArgumentException(inspection.Details);
        // The 100-change cap matches the limit ReadOwner enforces.
        var changes = (current?.Changes ?? []).ToList(); if (changes.Count >= 100) throw new ArgumentException("Límite de historial de responsable IVA. Conservar el registro y revisar antes de ampliarlo.");
        changes.Add(new(current?.Key ?? "", c.Key, reason.Trim(), support.Trim(), System.DateTimeOffset.UtcNow, inspection.Affected));
        // A fresh revision makes every capture's marker check fail, so each one is invalidated on
        // its next load or save.
        var updated = new VatOwner(c.Taxpayer.Rfc, c.Taxpayer.Year, c.Key, support.Trim(), System.DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"), changes);
        string path = OwnerPath(c); Directory.CreateDirectory(Path.GetDirectoryName(path)!); string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; var payload = JsonSerializer.SerializeToUtf8Bytes(updated, Json);
        // The size is checked before the temporary file is written, so an oversized record leaves
        // the existing one in place.
        try { var protectedData = ProtectedData.Protect(payload, OwnerPurpose(c), DataProtectionScope.CurrentUser); if (protectedData.Length > 512 * 1024) throw new ArgumentException("Historial IVA supera límite; registro conservado."); File.WriteAllBytes(temp, protectedData); File.Move(temp, path, true); }
        finally { CryptographicOperations.ZeroMemory(payload); if (File.Exists(temp)) File.Delete(temp); }
        return inspection;
    }
    /// <summary>
    /// Returns an empty list when there is no record or it has no changes.
    /// </summary>
    public IReadOnlyList<VatOwnerChange> VatOwnerHistory(PreloadContext c) => ReadOwner(c)?.Changes ?? [];
}
