using System;
using System.IO;
using ControlCfdiFiscal.Core.Licensing;

namespace ControlCfdiFiscal.Services;

internal static partial class LicensingAccess
{
    /// <summary>
    /// A licence envelope is a few hundred bytes; anything far larger is refused before reading.
    /// </summary>
    private const int MaxLicenseBytes = 16 * 1024;

    /// <summary>
    /// Checks the installed licence against the issuer key, this computer and the protected paid
    /// clock. It never throws: a missing or unreadable licence is Invalid, so callers fall back to
    /// the trial, while a damaged clock state is LocalClockStateInvalid, which blocks work.
    /// </summary>
    private static LicenseCheck Paid(DateTimeOffset now)
    {
        LicenseCheck check;
        try
        {
            string path = CurrentLicensePath();
            // No licence installed is the common case and needs no device code.
            if (!File.Exists(path)) return new(LicenseResult.Invalid, null);
            check = SignedLicenseVerifier.Verify(ReadLicense(path), PublicKeyPem(), CurrentDeviceCode(), now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or System.Security.SecurityException)
        {
            return new(LicenseResult.Invalid, null);
        }
        return ObserveClock(check, now);
    }

    /// <summary>
    /// Verifies a chosen licence file and, only when it is valid here and now and the paid clock
    /// accepts the time, copies it over the installed licence. Nothing is written otherwise.
    /// </summary>
    private static LicenseResult ImportLicenseFile(string path)
    {
        byte[] file = ReadLicense(path);
        var now = UtcNow();
        var check = ObserveClock(SignedLicenseVerifier.Verify(file, PublicKeyPem(), CurrentDeviceCode(), now), now);
        if (check.Result != LicenseResult.Valid) return check.Result;
        string target = CurrentLicensePath();
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The bytes that were verified are the bytes installed, swapped in whole.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, file);
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return LicenseResult.Valid;
    }

    /// <summary>
    /// Runs the paid clock for any signed licence of this computer, also one not yet or no longer in
    /// force, so the high-water mark keeps moving and a clock set back into the licence term is
    /// noticed.
    /// </summary>
    private static LicenseCheck ObserveClock(LicenseCheck check, DateTimeOffset now)
    {
        if (check.Payload is null) return check;
        try
        {
            return PaidStore().Observe(check.Payload, now).Result == PaidClockResult.Allowed
                ? check
                : new(LicenseResult.ClockRollback, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return new(LicenseResult.LocalClockStateInvalid, null);
        }
    }

    private static byte[] ReadLicense(string path)
    {
        if (new FileInfo(path).Length > MaxLicenseBytes) throw new InvalidDataException("Archivo de licencia demasiado grande.");
        return File.ReadAllBytes(path);
    }
}
