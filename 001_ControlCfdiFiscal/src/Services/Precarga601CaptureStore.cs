/*
 * Keeps a per-RFC, per-year 601 working capture as a file made of a 7-byte header followed by JSON
 * protected with DPAPI for the current user, using Purpose as extra entropy. Loading checks the
 * header, unprotects, deserializes, validates the capture against the profile and records the
 * SHA-256 of the file on the capture. Saving uses that hash as an optimistic lock: it compares the
 * file on disk, writes a temp file, compares again, then replaces the file.
 */
using System.IO;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>DPAPI-protect manual 601 working copies; fails closed on corruption.</summary>
public sealed class Precarga601CaptureStore
{
    private static readonly byte[] Magic = "PC601V1"u8.ToArray();
    /// <summary>
    /// Passed to both Protect and Unprotect; data protected with other entropy fails to unprotect
    /// here.
    /// </summary>
    private static readonly byte[] Purpose = System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal Precarga601 capturas v1");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 32 };
    private readonly string root;

    public Precarga601CaptureStore(string? baseFolder = null)
    {
        root = baseFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ControlCfdiFiscal", "Precarga601");
    }

    public string FilePath(TaxpayerProfile p)
    {
        // Only a valid persona moral profile gets a path, under root, then the RFC folder, then a
        // file named after the year.
        if (p.Validate() is not null || p.Kind != TaxpayerKind.PersonaMoral)
            throw new ArgumentException(p.Validate() ?? "Solo persona moral.");
        return Path.Combine(root, p.Rfc, $"{p.Year}.cfprecarga601");
    }

    public Pre601YearCapture Load(TaxpayerProfile p)
    {
        // A missing default file yields a fresh capture for the profile's RFC and year instead of
        // an error.
        if (!File.Exists(FilePath(p)))
            return new Pre601YearCapture { Rfc = p.Rfc, Year = p.Year };
        return LoadFrom(p, FilePath(p));
    }

    public Pre601YearCapture LoadFrom(TaxpayerProfile p, string selectedPath)
    {
        // Called only to validate the profile; selectedPath need not be under root.
        _ = FilePath(p);
        var full = Path.GetFullPath(selectedPath);
        if (!full.EndsWith(".cfprecarga601", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Selecciona un expediente .cfprecarga601.");
        if (!File.Exists(full))
            throw new FileNotFoundException("Expediente seleccionado no encontrado.", full);
        var fi = new FileInfo(full);
        // At least 8 bytes means the 7-byte header plus payload; 5 MiB is 5,242,880 bytes.
        if (fi.Length < 8 || fi.Length > 5 * 1024 * 1024)
            throw new ArgumentException("Tamaño de expediente de capturas inválido.");
        var raw = File.ReadAllBytes(full);
        if (!raw.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new ArgumentException("Formato de expediente de capturas incompatible.");
        // Unprotect gets every byte after the header and throws if they were protected for another
        // user or with other entropy.
        var json = System.Security.Cryptography.ProtectedData.Unprotect(raw.AsSpan(Magic.Length).ToArray(), Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        try
        {
            var y = JsonSerializer.Deserialize<Pre601YearCapture>(json, Json) ?? throw new ArgumentException("Expediente vacío.");
            Precarga601Workflow.ValidateContext(y, p);
            // The hash covers the whole file, header included, so it can be compared with a fresh
            // hash at save time.
            y.LoadedFileSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw));
            return y;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
    }

    public void Save(TaxpayerProfile p, Pre601YearCapture y) => SaveTo(p, y, FilePath(p), allowNewPath: false);

    public void SaveTo(TaxpayerProfile p, Pre601YearCapture y, string selectedPath)
    {
        // Skips the comparison with LoadedFileSha256, but the re-check during the write still
        // applies.
        SaveTo(p, y, selectedPath, allowNewPath: true);
    }

    private void SaveTo(TaxpayerProfile p, Pre601YearCapture y, string selectedPath, bool allowNewPath)
    {
        Precarga601Workflow.ValidateContext(y, p);
        _ = FilePath(p);
        var full = Path.GetFullPath(selectedPath);
        if (!full.EndsWith(".cfprecarga601", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Guarda un expediente .cfprecarga601.");
        // A file that does not exist yet gives a value that no uppercase SHA-256 hex string can
        // equal.
        var currentHash = File.Exists(full) ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(full))) : "";
        if (currentHash != y.LoadedFileSha256 && !allowNewPath)
            throw new IOException("El expediente seleccionado cambió o contiene otra versión; recupéralo antes de sobrescribir. No se sobrescribió.");
        var plain = JsonSerializer.SerializeToUtf8Bytes(y, Json);
        byte[] enc;
        try
        {
            enc = System.Security.Cryptography.ProtectedData.Protect(plain, Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain); }
        var blob = Magic.Concat(enc).ToArray();
        if (blob.Length > 5 * 1024 * 1024) throw new ArgumentException("Expediente supera 5 MB.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, blob);
            // Catches another writer changing the file between the first hash and this point.
            var currentNow = File.Exists(full) ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(full))) : "";
            if (currentNow != currentHash)
                throw new IOException("Cambió el expediente durante el guardado; no se sobrescribió.");
            File.Move(tmp, full, overwrite: true);
            // The stored hash becomes that of the written bytes, so the next Save to this path
            // passes the check.
            y.LoadedFileSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(blob));
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
