using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core.Licensing;

public sealed record LicenseEnvelope(string Algorithm, string PayloadBase64, string SignatureBase64);

public sealed record AnnualLicensePayload(
    int Version,
    string Product,
    string LicenseId,
    string DeviceCode,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset ExpiresUtc);

public sealed record LicenseCheck(
    LicenseResult Result,
    AnnualLicensePayload? Payload);

public static class SignedLicenseVerifier
{
    public const string Product = "ControlCfdiFiscal";
    public const string Algorithm = "ECDSA-P256-SHA256";

    /// <summary>
    /// Unknown JSON members make deserialization fail rather than being silently ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// A payload passes only at version 1 for this product, with a 32-digit hex license GUID, a
    /// 64-character uppercase hex device code, both dates at zero UTC offset, and a term of exactly
    /// one calendar year.
    /// </summary>
    private static bool ValidPayload(AnnualLicensePayload? value) =>
        value is { Version: 1 } &&
        value.Product == Product &&
        Guid.TryParseExact(value.LicenseId, "N", out _) &&
        value.DeviceCode is { Length: 64 } &&
        value.DeviceCode.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') &&
        value.ValidFromUtc.Offset == TimeSpan.Zero &&
        value.ExpiresUtc.Offset == TimeSpan.Zero &&
        value.ExpiresUtc == value.ValidFromUtc.AddYears(1);
}
