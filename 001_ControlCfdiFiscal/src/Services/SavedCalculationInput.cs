/*
 * Saves and reloads a manual tax calculation input in a file protected with DPAPI for the current
 * user. SaveNew wraps the input with the current UTC time and a fixed tariff reference, validates
 * it, then protects the JSON and writes marker plus ciphertext through a temporary file moved into
 * place without overwriting. Load checks the size and marker, unprotects, checks the exact JSON
 * shape, deserializes with unknown members refused, and applies the same value checks used at save
 * time.
 */
using ControlCfdiFiscal.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace ControlCfdiFiscal.Services;

public sealed record SavedCalculationInput(int FormatVersion, AssistedTaxInput Input, DateTimeOffset SavedUtc, string TariffVersion, string TariffSourceSha256);
public sealed class EncryptedCalculationInputStore
{
    /// <summary>
    /// This marker and Purpose both differ from those of the comparison store, so each store
    /// rejects the other's files.
    /// </summary>
    private static readonly byte[] Magic = [ (byte)'C', (byte)'F', (byte)'C', (byte)'1' ];
    private static readonly byte[] Purpose = "ControlCfdiFiscal.ManualCalculationInput.v1"u8.ToArray();
    /// <summary>
    /// The same options serve serialization and deserialization, so any property absent from the
    /// record makes Load throw.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public void SaveNew(string path, AssistedTaxInput input)
    {
        // Each save stamps FormatVersion 1 and this fixed tariff reference, which ValidateValues
        // then checks for form.
        var capture = new SavedCalculationInput(1, input, DateTimeOffset.UtcNow,
            "2026-Anexo8-BVI-DOF28122025-v1", "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4");
        Validate(capture);
        var plain = JsonSerializer.SerializeToUtf8Bytes(capture, Options);
        byte[] protectedData;
        try { protectedData = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var created = false;
        try
        {
            // CreateNew throws if the randomly named temporary file already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after the stream opens, so cleanup touches only a file this call
                // created.
                created = true;
                stream.Write(Magic);
                stream.Write(protectedData);
                stream.Flush(true);
            }
            // An existing target makes Move throw, and the temporary file is then deleted.
            File.Move(temp, path, overwrite: false);
        }
        finally { if (created && File.Exists(temp)) File.Delete(temp); }
    }

    public SavedCalculationInput Load(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The minimum is the marker length plus one byte, which is five.
        if (file.Length < Magic.Length + 1 || file.Length > 65_536) throw new InvalidDataException("Tamaño de captura inválido.");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        if (!bytes.AsSpan(0, 4).SequenceEqual(Magic)) throw new InvalidDataException("El archivo no es una captura de calculadora compatible.");
        var plain = ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser);
        try
        {
            // The shape check runs before deserialization, so an absent amount is rejected instead
            // of becoming zero.
            ValidateJsonShape(plain);
            var capture = JsonSerializer.Deserialize<SavedCalculationInput>(plain, Options) ?? throw new InvalidDataException("Captura vacía.");
            Validate(capture);
            return capture;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Validate(SavedCalculationInput capture) => ValidateValues(capture);

    private static void ValidateJsonShape(byte[] plain)
    {
        // A depth limit of 8 is enough for the two nested objects.
        using var document = JsonDocument.Parse(plain, new JsonDocumentOptions { MaxDepth = 8 });
        RequireProperties(document.RootElement, ["FormatVersion", "Input", "SavedUtc", "TariffVersion", "TariffSourceSha256"]);
        RequireProperties(document.RootElement.GetProperty("Input"), [
            nameof(AssistedTaxInput.Year), nameof(AssistedTaxInput.Month), nameof(AssistedTaxInput.GeneralBusinessPfConfirmed), nameof(AssistedTaxInput.Income), nameof(AssistedTaxInput.Deductions),
            nameof(AssistedTaxInput.Ptu), nameof(AssistedTaxInput.AppliedLoss), nameof(AssistedTaxInput.PreviousIsrPayments), nameof(AssistedTaxInput.WithheldIsr),
            nameof(AssistedTaxInput.OutputVat), nameof(AssistedTaxInput.CreditableVat), nameof(AssistedTaxInput.WithheldVat), nameof(AssistedTaxInput.PriorVatCreditToApply)]);
    }

    private static void RequireProperties(JsonElement element, string[] expected)
    {
        if (element.ValueKind is not JsonValueKind.Object) throw new InvalidDataException("Captura incompleta o incompatible.");

        var pending = new HashSet<string>(expected, StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // Unlike Fields in the comparison store, no property here may be null, and a repeated
            // name fails on its second Remove.
            if (!pending.Remove(property.Name) || property.Value.ValueKind == JsonValueKind.Null)
                throw new InvalidDataException("Captura con campos duplicados, desconocidos o vacíos.");
        }

        if (pending.Count != 0) throw new InvalidDataException("Captura incompleta: no se sustituyen importes ausentes por cero.");
    }

    private static void ValidateValues(SavedCalculationInput capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        // The hash must be exactly 64 hex characters in either case, so 64 characters that include
        // a 'g' fail the All check.
        if (capture.FormatVersion != 1
            || capture.Input is null
            || capture.SavedUtc == default
            || capture.SavedUtc.Offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(capture.TariffVersion)
            || capture.TariffVersion.Length > 128
            || capture.TariffVersion.Any(char.IsControl)
            || capture.TariffSourceSha256 is not { Length: 64 }
            || !capture.TariffSourceSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Formato de captura o referencia de tarifas incompatible.");
        }

        // Re-validate business bounds, not just JSON shape or field types.
        AssistedTaxCalculator.Calculate(capture.Input);
    }
}
