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
    /// Checks a license file against the issuer's public key, this device's code and the time. The
    /// signature covers the payload bytes exactly as stored; anything malformed, unsigned or signed
    /// by another key is Invalid. The payload is returned for a signed licence of this device even
    /// when it is not yet or no longer in force, so its clock can still be observed.
    /// </summary>
    public static LicenseCheck Verify(byte[] licenseFile, string publicKeyPem, string deviceCode, DateTimeOffset nowUtc)
    {
        AnnualLicensePayload? payload;
        try
        {
            var envelope = JsonSerializer.Deserialize<LicenseEnvelope>(licenseFile, Json);
            if (envelope is null || envelope.Algorithm != Algorithm || envelope.PayloadBase64 is null || envelope.SignatureBase64 is null)
                return new(LicenseResult.Invalid, null);
            byte[] signed = Convert.FromBase64String(envelope.PayloadBase64);
            byte[] signature = Convert.FromBase64String(envelope.SignatureBase64);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            // Only a P-256 issuer key is accepted, matching the declared algorithm.
            if (key.KeySize != 256 || !key.VerifyData(signed, signature, HashAlgorithmName.SHA256))
                return new(LicenseResult.Invalid, null);
            payload = JsonSerializer.Deserialize<AnnualLicensePayload>(signed, Json);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or CryptographicException or NotSupportedException)
        {
            return new(LicenseResult.Invalid, null);
        }
        if (!ValidPayload(payload)) return new(LicenseResult.Invalid, null);
        if (payload!.DeviceCode != deviceCode) return new(LicenseResult.WrongComputer, null);
        if (nowUtc < payload.ValidFromUtc) return new(LicenseResult.NotStarted, payload);
        if (nowUtc >= payload.ExpiresUtc) return new(LicenseResult.Expired, payload);
        return new(LicenseResult.Valid, payload);
    }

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
