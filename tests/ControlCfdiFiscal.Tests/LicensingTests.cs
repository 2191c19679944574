/*
 * Checks SignedLicenseVerifier and PaidClockPolicy with licences signed by a P-256 key created in
 * each test. Payload builds the JSON licence body, Envelope wraps it with an algorithm name and a
 * signature in Base64, and Signed combines the two. Refusal tests verify against the key embedded
 * in LicensingAccess. Device and date tests pass the throwaway key's public PEM, so that only the
 * field under test can cause the refusal.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core.Licensing;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

/// <summary>
/// Licences here are signed only with a throwaway key made in the test; the product's own key is
/// only ever used to verify, and must refuse every one of them.
/// </summary>
public class LicensingTests
{
    static readonly DateTimeOffset From = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A 64-character device identifier; other devices differ in every character.
    /// </summary>
    static readonly string Device = new('A', 64);
    /// <summary>
    /// GetRawConstantValue works only because the field is a const; making it a static readonly
    /// field would break this lookup.
    /// </summary>
    static readonly string EmbeddedKey = (string)typeof(LicensingAccess)
        .GetField("IssuerPublicKeyPem", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    /// <summary>
    /// Version 1 for this product with a random licence id, valid for one year from From.
    /// </summary>
    static byte[] Payload(string device) => JsonSerializer.SerializeToUtf8Bytes(
        new AnnualLicensePayload(1, SignedLicenseVerifier.Product, Guid.NewGuid().ToString("N"), device, From, From.AddYears(1)));

    static byte[] Envelope(byte[] payload, byte[] signature, string algorithm = SignedLicenseVerifier.Algorithm) =>
        JsonSerializer.SerializeToUtf8Bytes(new LicenseEnvelope(algorithm, Convert.ToBase64String(payload), Convert.ToBase64String(signature)));

    static byte[] Signed(ECDsa key, string device, string algorithm = SignedLicenseVerifier.Algorithm)
    {
        byte[] payload = Payload(device);
        // SignData over the exact payload bytes with SHA-256, the pairing the default algorithm
        // name is expected to denote.
        return Envelope(payload, key.SignData(payload, HashAlgorithmName.SHA256), algorithm);
    }

    // Refusals against the product's embedded key.

    [Fact]
    public void ForgedSignatureIsRefusedByTheEmbeddedKey()
    {
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A signature from an unknown key gives Invalid, and no payload is exposed.
        var check = SignedLicenseVerifier.Verify(Signed(forger, Device), EmbeddedKey, Device, From.AddDays(1));
        Assert.Equal(LicenseResult.Invalid, check.Result);
        Assert.Null(check.Payload);
    }

    [Fact]
    public void WrongAlgorithmIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature itself is valid for the key, so the refusal can only come from the
        // algorithm name.
        byte[] file = Signed(key, Device, "ECDSA-P384-SHA384");
        Assert.Equal(LicenseResult.Invalid, SignedLicenseVerifier.Verify(file, key.ExportSubjectPublicKeyInfoPem(), Device, From.AddDays(1)).Result);
        Assert.Equal(LicenseResult.Invalid, SignedLicenseVerifier.Verify(file, EmbeddedKey, Device, From.AddDays(1)).Result);
    }

    [Fact]
    public void TamperedPayloadIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] payload = Payload(Device), signature = key.SignData(payload, HashAlgorithmName.SHA256);
        // The dates are moved five years on while the signature still covers the original bytes.
        byte[] tampered = JsonSerializer.SerializeToUtf8Bytes(JsonSerializer.Deserialize<AnnualLicensePayload>(payload)! with { ValidFromUtc = From.AddYears(5), ExpiresUtc = From.AddYears(6) });
        Assert.Equal(LicenseResult.Invalid, SignedLicenseVerifier.Verify(Envelope(tampered, signature), key.ExportSubjectPublicKeyInfoPem(), Device, From.AddYears(5).AddDays(1)).Result);
        Assert.Equal(LicenseResult.Invalid, SignedLicenseVerifier.Verify(Envelope(tampered, signature), EmbeddedKey, Device, From.AddYears(5).AddDays(1)).Result);
    }

    // Signed with a throwaway key passed as the verifier's key.

    [Fact]
    public void LicenceForAnotherDeviceIsWrongComputer()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature and dates are valid, so only the device mismatch remains.
        var check = SignedLicenseVerifier.Verify(Signed(key, new string('B', 64)), key.ExportSubjectPublicKeyInfoPem(), Device, From.AddDays(1));
        Assert.Equal(LicenseResult.WrongComputer, check.Result);
    }

    [Fact]
    public void LicenceOutsideItsDatesIsNotStartedOrExpired()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] file = Signed(key, Device);
        string pem = key.ExportSubjectPublicKeyInfoPem();
        // One second before the start date gives NotStarted.
        Assert.Equal(LicenseResult.NotStarted, SignedLicenseVerifier.Verify(file, pem, Device, From.AddSeconds(-1)).Result);
        // Exactly one year after the start date already gives Expired, so the end is exclusive.
        Assert.Equal(LicenseResult.Expired, SignedLicenseVerifier.Verify(file, pem, Device, From.AddYears(1)).Result);
    }

    // Paid clock.

    [Fact]
    public void PaidClockReportsRollbackOverFiveMinutes()
    {
        string id = Guid.NewGuid().ToString("N");
        // The first observation starts from no state and fixes From as the latest seen time.
        var state = PaidClockPolicy.Observe(null, id, Device, From).State;
        Assert.Equal(PaidClockResult.Allowed, PaidClockPolicy.Observe(state, id, Device, From.AddMinutes(-4)).Result);
        // Going back 4 minutes is tolerated and 6 minutes is not, which brackets the five-minute
        // limit.
        Assert.Equal(PaidClockResult.ClockRollback, PaidClockPolicy.Observe(state, id, Device, From.AddMinutes(-6)).Result);
    }
}
