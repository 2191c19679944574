/*
 * Keeps one encrypted payroll-presence record per RFC and year, holding up to twelve period
 * entries keyed 1 to 12. Load checks a fixed header, decrypts the rest with per-user DPAPI using
 * entropy built from the RFC and year, validates the result and stamps it with the SHA-256 of the
 * raw file. Save writes only when the file on disk still has the hash stamped at load, so a stale
 * value is rejected instead of overwriting another writer. Reconcile and Change each load the
 * year, edit the profile's month, save and return a copy.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Reserva nominal cifrada local de los doce periodos de un RFC/ejercicio.</summary>
public sealed class PayrollPresenceStore
{
    /// <summary>
    /// Header that Save puts before the DPAPI ciphertext and that Load requires at offset zero.
    /// </summary>
    private static readonly byte[] Magic = "PCNOMV1"u8.ToArray();
    private readonly string root;

    public PayrollPresenceStore(string? baseFolder = null)
    {
        // Order of precedence for the root folder: the explicit folder, then the active QA
        // session's store root, then local application data.
        root = baseFolder ?? LocalQaSession.Current?.StoreRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ControlCfdiFiscal", "PrecargaNomina");
    }

    /// <summary>Entropía distinta: no completa precarga/CFDI, WebView ni copia diagnóstica.</summary>
    private static byte[] Purpose(TaxpayerProfile p) =>
        System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal Precarga nómina v1 | " + p.Rfc + " | " + p.Year);

    public string FilePath(TaxpayerProfile p)
    {
        string? error = p.Validate();
        if (error != null) throw new ArgumentException(error);
        // Validation runs first, so an invalid profile throws before a path is built; a valid one
        // maps to root, then a folder named for the RFC, then a file named for the year.
        return Path.Combine(root, p.Rfc, p.Year + ".cfprecarganomina");
    }

    public PayrollPresenceYear Load(TaxpayerProfile p)
    {
        string file = FilePath(p);
        // A missing file yields a fresh year for this profile, and no hash is stamped on it here.
        if (!File.Exists(file)) return new PayrollPresenceYear { Rfc = p.Rfc, Year = p.Year };
        byte[] raw = File.ReadAllBytes(file);
        // Accepts files from 8 bytes up to 1 MiB; with a 7-byte header, the minimum leaves at
        // least one ciphertext byte.
        if (raw.Length < 8 || raw.Length > 1_048_576 ||
            !raw.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new ArgumentException("Formato de nómina incompatible; no se sobrescribe.");
        // The entropy must equal what Save used, so a file stored under another RFC or year does
        // not decrypt.
        byte[] bytes = ProtectedData.Unprotect(raw.AsSpan(Magic.Length).ToArray(),
            Purpose(p), DataProtectionScope.CurrentUser);
        try
        {
            PayrollPresenceYear v = JsonSerializer.Deserialize<PayrollPresenceYear>(bytes)
                ?? throw new ArgumentException("Expediente de nómina vacío.");
            Validate(p, v);
            // Hash of the encrypted bytes as read, which Save later compares with the file on
            // disk.
            v.LoadedFileSha256 = Convert.ToHexString(SHA256.HashData(raw));
            return v;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Save(TaxpayerProfile p, PayrollPresenceYear value)
    {
        Validate(p, value);
        string file = FilePath(p);
        // A missing file counts as an empty hash, so a first save goes ahead only when the value
        // carries an empty stamp.
        string disk = File.Exists(file)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) : "";
        if (disk != value.LoadedFileSha256)
            throw new IOException("La selección de nómina cambió en otra vista; vuelve a cargar antes de guardar.");
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        byte[] store;
        try
        {
            // The plaintext JSON is zeroed after encryption, even when Protect throws.
            store = [.. Magic, .. ProtectedData.Protect(bytes, Purpose(p), DataProtectionScope.CurrentUser)];
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The temporary file sits beside the target, and the finally block removes it if the move
        // never happens.
        string tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, store);
            // Rehashing just before the replace catches a write by another view made while this
            // save was encrypting.
            string now = File.Exists(file)
                ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) : "";
            if (now != disk)
                throw new IOException("La selección de nómina cambió durante el guardado; no se sobrescribió.");
            File.Move(tmp, file, overwrite: true);
            // Restamping with the new file's hash lets the same value be saved again without
            // reloading.
            value.LoadedFileSha256 = Convert.ToHexString(SHA256.HashData(store));
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    /// <summary>Falla cerrada ante RFC/ejercicio/periodos distintos o forma incompatible.</summary>
    public static void Validate(TaxpayerProfile p, PayrollPresenceYear value)
    {
        // The value passes only with format 1, a matching RFC and year, at most twelve periods
        // keyed 1 to 12, no null period, an evidence key of at most 256 characters, and no period
        // both enabled and confirmed absent.
        if (value.FormatVersion != 1 || value.Rfc != p.Rfc || value.Year != p.Year ||
            value.Periods.Count > 12 || value.Periods.Any(x => x.Key is < 1 or > 12 || x.Value == null ||
            x.Value.EvidenceKey?.Length > 256 || (x.Value.ConfirmedAbsent && x.Value.Enabled)))
            throw new ArgumentException("Selección de nómina de otro RFC, ejercicio o formato.");
    }

    /// <summary>Combina la sesión activa de conciliación con lo que otra vista/proceso guardó (no sobrescribe a ciegas).</summary>
    public PayrollPresencePeriod Reconcile(TaxpayerProfile p, PayrollPresencePeriod? saved,
        bool hasPayroll, string? evidenceKey)
    {
        PayrollPresenceYear d = Load(p);
        PayrollPresencePeriod target = d.Period(p.Month);
        bool changed = false;
        // Un cambio voluntario posterior (marque o confirmó ausencia) gana; recibo nuevo
        // corrige confirmación contradictoria y actualiza la huella de evidencia.
        if (saved != null && saved.ChangedUtc > target.ChangedUtc)
        {
            target.Enabled = saved.Enabled;
            target.ConfirmedAbsent = saved.ConfirmedAbsent;
            target.ChangedUtc = saved.ChangedUtc;
            target.EvidenceKey = saved.EvidenceKey;
            changed = true;
        }
        // Payroll being present clears a confirmed absence, even one that a later saved change
        // just copied in.
        if (hasPayroll && target.ConfirmedAbsent) { target.ConfirmedAbsent = false; changed = true; }
        if (hasPayroll && target.EvidenceKey != evidenceKey) { target.EvidenceKey = evidenceKey; changed = true; }
        // Saves only on a real change; d was loaded moments earlier, so its stamp still matches
        // unless another writer intervened.
        if (changed) { target.ChangedUtc = DateTimeOffset.UtcNow; Save(p, d); }
        return target.Copy();
    }

    /// <summary>Cambio humano del periodo: activar, o confirmar sin nómina (nunca ambos).</summary>
    public PayrollPresencePeriod Change(TaxpayerProfile p, bool enabled, bool confirmedAbsent,
        bool hasPayroll, string? evidenceKey)
    {
        // Absence can be confirmed only when the period is not enabled and has no payroll.
        if (confirmedAbsent && (enabled || hasPayroll))
            throw new ArgumentException("Hay nómina del periodo: revisa los datos antes de confirmar ausencia.");
        PayrollPresenceYear d = Load(p);
        PayrollPresencePeriod target = d.Period(p.Month);
        target.Enabled = enabled;
        target.ConfirmedAbsent = confirmedAbsent;
        target.EvidenceKey = evidenceKey;
        target.ChangedUtc = DateTimeOffset.UtcNow;
        Save(p, d);
        return target.Copy();
    }
}
