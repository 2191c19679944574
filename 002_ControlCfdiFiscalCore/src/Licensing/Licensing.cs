/*
 * Decides which features a license or trial unlocks, and tracks the latest UTC time seen for one
 * license on one device so that a clock set backwards can be detected. Both classes are stateless.
 * Callers must store the PaidClockState that Observe returns and pass it back on the next call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Core.Licensing;

public static class EntitlementPolicy
{
    public static bool Allows(EntitlementFeature feature,LicenseCheck license,TrialDecision? trial)
    {
        // Opening existing output needs neither a valid license nor a trial.
        if(feature==EntitlementFeature.OpenExistingOutput)return true;
        // An allowed trial covers only these three features, so every other feature needs a valid
        // license.
        bool trialAllows=trial?.Result==TrialResult.Allowed&&feature is EntitlementFeature.DownloadXml or EntitlementFeature.StartTaxpayerWork or EntitlementFeature.ExportExcel;
        return license.Result==LicenseResult.Valid||trialAllows;
    }
}

public static class PaidClockPolicy
{
    public static readonly TimeSpan Tolerance=TimeSpan.FromMinutes(5);
    public static PaidClockDecision Observe(PaidClockState? previous,string licenseId,string deviceCode,DateTimeOffset nowUtc)
    {
        // The license id must be 32 hex digits without hyphens, the device code exactly 64
        // uppercase hex characters, and the time an exact UTC offset.
        if(!Guid.TryParseExact(licenseId,"N",out _)||deviceCode is null||deviceCode.Length!=64||deviceCode.Any(c=>c is not ((>='0' and <='9') or (>='A' and <='F')))||nowUtc.Offset!=TimeSpan.Zero)
            throw new ArgumentException("Identidad u hora de licencia inválida.");
        if(previous is null)return new(PaidClockResult.Allowed,new(1,licenseId,deviceCode,nowUtc));
        if(previous.Version!=1||previous.LicenseId!=licenseId||previous.DeviceCode!=deviceCode||previous.LastObservedUtc.Offset!=TimeSpan.Zero)
            throw new ArgumentException("Estado de reloj pagado inválido.");
        // If the last observation was 12:00, then 11:56 is allowed and 11:54 is flagged as a
        // rollback. A rollback returns the stored state unchanged.
        if(nowUtc<previous.LastObservedUtc-Tolerance)return new(PaidClockResult.ClockRollback,previous);
        // The stored time only moves forward, so small backward drift inside the tolerance never
        // lowers it.
        return new(PaidClockResult.Allowed,nowUtc>previous.LastObservedUtc?previous with{LastObservedUtc=nowUtc}:previous);
    }
}
