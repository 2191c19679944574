/*
 * Persists SAT download plans as a "CFP1" header plus CurrentUser DPAPI ciphertext, and reads
 * plain JSON plans so MigrateLegacy can write an encrypted copy of them. Save goes through
 * SaveCore, which validates, serializes, checks sizes, encrypts, writes a partial file and moves
 * it to the final name. Load and ReadLegacyJson both finish with Validate, which regenerates the
 * expected plan from RFC, period and access mode through SatTraceability.Prepare and compares both
 * requests against it. MigrateLegacy chains read, save and reload, then compares serialized forms.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Stores download plans encrypted for the current Windows user and
/// revalidates them when loaded; another Windows account cannot read them.</summary>
public sealed class EncryptedSatPlanStore
{
    private static readonly byte[] Purpose = "ControlCfdiFiscal.SatPlan.v1"u8.ToArray();
    /// <summary>
    /// A 256 KiB cap applied to the plaintext, to the ciphertext plus header, and to the file Load
    /// accepts.
    /// </summary>
    private const int MaxFileBytes = 262_144;

    /// <summary>Personal plan folder under the user's local AppData.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ControlCfdiFiscal", "PlanesSAT");

    /// <summary>Saves a plan in CurrentUser DPAPI encrypted format without overwriting an existing file.</summary>
    public void Save(string path, SatDownloadPlan plan)
    {
        SaveCore(path, plan, null);
    }

    /// <summary>
    /// afterEncryptedWrite runs after the bytes are written but before flush and move; Save passes
    /// null.
    /// </summary>
    internal void SaveCore(
        string path,
        SatDownloadPlan plan,
        Action? afterEncryptedWrite)
    {
        Validate(plan);
        byte[] plainBytes = JsonSerializer.SerializeToUtf8Bytes(plan);
        byte[] encrypted;
        try
        {
            // The check sits inside the try so the plaintext is zeroed even when it is refused.
            if (plainBytes.Length > MaxFileBytes) throw new InvalidDataException(
                "Plan demasiado grande para este formato.");
            encrypted = ProtectedData.Protect(plainBytes, Purpose,
                DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
        // Leaves room for the 4-byte header, so a saved file never exceeds the size Load accepts.
        if (encrypted.Length > MaxFileBytes - 4) throw new InvalidDataException(
            "Plan cifrado demasiado grande para este formato.");
        string final = Path.GetFullPath(path);
        // An existing file or directory at the target is refused rather than replaced.
        if (File.Exists(final) || Directory.Exists(final))
        {
            throw new IOException("El destino ya existe; elige otro nombre. No se sobrescribió.");
        }

        string directory = Path.GetDirectoryName(final)!;
        // The partial file sits in the target's directory under a random GUID name, so it cannot
        // clash with another save.
        string partial = Path.Combine(
            directory, ".plan-" + Guid.NewGuid().ToString("N") + ".partial");
        bool ownsTemp = false;
        try
        {
            using (var output = new FileStream(
                partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // ownsTemp is set only after CreateNew succeeds and cleared after the move, so the
                // finally deletes only a partial file this call created and still holds.
                ownsTemp = true;
                output.Write("CFP1"u8);
                output.Write(encrypted);
                afterEncryptedWrite?.Invoke();
                output.Flush(flushToDisk: true);
            }

            // Without an overwrite argument, Move throws if the final name appeared meanwhile; the
            // partial file is then deleted.
            File.Move(partial, final);
            ownsTemp = false;
        }
        finally { if (ownsTemp) File.Delete(partial); }
    }

    /// <summary>Reads an encrypted plan and revalidates RFC, period and fixed request pair.</summary>
    public SatDownloadPlan Load(string path)
    {
        using var input = File.OpenRead(path);
        // Same bounds as SaveCore: header plus at least one byte, at most MaxFileBytes.
        if (input.Length is < 5 or > MaxFileBytes)
            throw new InvalidDataException("Tamaño de plan inválido.");
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual("CFP1"u8))
            throw new InvalidDataException("El archivo no es un plan cifrado compatible.");
        byte[] plainBytes = ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(),
            Purpose, DataProtectionScope.CurrentUser);
        try
        {
            var plan = JsonSerializer.Deserialize<SatDownloadPlan>(plainBytes)
                ?? throw new InvalidDataException("Plan vacío.");
            Validate(plan);
            return plan;
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Contenido de plan inválido.");
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }

    /// <summary>Reads a legacy plain JSON plan; use MigrateLegacy to protect it.</summary>
    public SatDownloadPlan ReadLegacyJson(string path)
    {
        using var input = File.OpenRead(path);
        // Two bytes is the size of the smallest JSON object, "{}"; 128 KiB is the upper bound.
        if (input.Length is < 2 or > 128 * 1024)
        {
            throw new InvalidDataException(
                "El JSON debe ser un plan local de hasta 128 KB.");
        }
        var bytes = new byte[(int)input.Length];
        input.ReadExactly(bytes);
        try
        {
            // Unknown members make deserialization throw, so a JSON file of another shape is
            // refused instead of yielding a partly filled plan.
            var options = new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            };
            var plan = JsonSerializer.Deserialize<SatDownloadPlan>(bytes, options)
                ?? throw new InvalidDataException("Plan vacío.");
            Validate(plan);
            return plan;
        }
        catch (JsonException)
        {
            throw new InvalidDataException(
                "JSON incompatible. Selecciona un plan local, no un informe ni un archivo de credenciales.");
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Protects a legacy plan in a new encrypted copy and verifies it; the
    /// original is kept.
    /// </summary>
    public void MigrateLegacy(string source, string destination)
    {
        // Full paths are compared case-insensitively so the encrypted copy can never target the
        // source file.
        if (string.Equals(
            Path.GetFullPath(source), Path.GetFullPath(destination),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "El archivo cifrado debe ser distinto del JSON original.");
        }

        SatDownloadPlan original = ReadLegacyJson(source);
        Save(destination, original);
        // Reloading sends the copy through decryption and Validate, not just the in-memory plan.
        SatDownloadPlan protectedCopy = Load(destination);
        // Both plans are compared as serialized JSON; on a mismatch the written copy stays on disk
        // and the source is untouched.
        if (JsonSerializer.Serialize(original) !=
            JsonSerializer.Serialize(protectedCopy))
        {
            throw new InvalidDataException(
                "No se pudo verificar la copia cifrada. Conserva el original.");
        }
    }

    private static void Validate(SatDownloadPlan plan)
    {
        // Enum.TryParse also accepts numeric strings such as "99", so IsDefined is needed to
        // reject values outside SatAccessMode. Requests must be exactly two, non-null, with
        // distinct LocalIds.
        if (plan is null || plan.FormatVersion != 1 ||
            plan.LocalPlanId == Guid.Empty ||
            string.IsNullOrEmpty(plan.Rfc) ||
            !DateTime.TryParseExact(
                plan.Period, "yyyy-MM", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var period) ||
            !Enum.TryParse(plan.AccessMode, out SatAccessMode mode) ||
            !Enum.IsDefined(mode) ||
            plan.PreparedUtc == default ||
            plan.Requests?.Count != 2 ||
            plan.Requests.Any(r => r is null) ||
            plan.Requests.Select(r => r.LocalId).Distinct().Count() != 2)
        {
            throw new InvalidDataException("Plan incompatible o inconsistente.");
        }

        // A 13-character RFC gives PersonaFisica; any other length gives PersonaMoral, e.g. 12
        // characters. A non-null Validate result means invalid.
        var profile = new TaxpayerProfile(
            plan.Rfc,
            plan.Rfc.Length == 13 ? TaxpayerKind.PersonaFisica : TaxpayerKind.PersonaMoral,
            period.Year,
            period.Month);
        if (profile.Validate() is not null)
        {
            throw new InvalidDataException("RFC o periodo inválido.");
        }

        // Requests are compared by index with the regenerated plan, so their order in the file
        // matters.
        SatDownloadPlan expected = SatTraceability.Prepare(profile, mode);
        for (int i = 0; i < 2; i++)
        {
            PlannedSatRequest actual = plan.Requests[i],
                expectedRequest = expected.Requests[i];
            // Each request must have a non-empty id, the regenerated direction and dates, state
            // "No enviada" and no SAT request id.
            if (actual.LocalId == Guid.Empty ||
                actual.Direction != expectedRequest.Direction ||
                actual.State != "No enviada" ||
                actual.SatRequestId is not null ||
                actual.From != expectedRequest.From ||
                actual.Through != expectedRequest.Through)
            {
                throw new InvalidDataException(
                    "Sólo se admiten planes locales no enviados con fechas consistentes.");
            }
        }
    }
}
