using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core.Licensing;

namespace ControlCfdiFiscal.Services;

internal sealed partial class PaidClockStore
{
    /// <summary>
    /// Reads the protected high-water mark of one licence; a missing file means no prior state. A
    /// file that is too short or long, lacks the magic, belongs to another Windows account or
    /// another licence is refused as damaged rather than treated as missing.
    /// </summary>
    private static PaidClockState? Read(string path, AnnualLicensePayload license)
    {
        if (!File.Exists(path)) return null;
        byte[] file = File.ReadAllBytes(path);
        // Same bounds as Write: the magic plus 1 to 4092 protected bytes.
        if (file.Length is < 5 or > 4096 || !file.AsSpan(0, 4).SequenceEqual(Magic)) throw Invalid();
        byte[] plain;
        try { plain = ProtectedData.Unprotect(file.AsSpan(4).ToArray(), Purpose, DataProtectionScope.CurrentUser); }
        catch (CryptographicException exception) { throw new InvalidDataException(Invalid().Message, exception); }
        try
        {
            var state = JsonSerializer.Deserialize<PaidClockState>(plain) ?? throw Invalid();
            if (state.Version != 1 || state.LicenseId != license.LicenseId || state.DeviceCode != license.DeviceCode
                || state.LastObservedUtc.Offset != TimeSpan.Zero) throw Invalid();
            return state;
        }
        catch (JsonException exception) { throw new InvalidDataException(Invalid().Message, exception); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
