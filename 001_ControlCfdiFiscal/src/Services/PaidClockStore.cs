/*
 * Keeps a clock state on disk for each license and device, protected with DPAPI for the current
 * user, and consults the licensing policy each time a license is observed. Observe holds an
 * exclusive lock file for the whole read, decide and write sequence, so concurrent callers run one
 * at a time. It writes back only when the policy allows and returns a changed state. Writes go
 * through a temporary file that is then replaced or moved over the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core.Licensing;

namespace ControlCfdiFiscal.Services;

internal sealed partial class PaidClockStore
{
    private readonly string root;
    private static readonly byte[] Magic = "PCL1"u8.ToArray();
    private static readonly byte[] Purpose = "ControlCfdiFiscal.PaidClock.v1"u8.ToArray();

    internal PaidClockStore(string? root = null)
    {
        this.root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ControlCfdiFiscal", "Licensing", "PaidClock");
    }

    internal PaidClockDecision Observe(AnnualLicensePayload license, DateTimeOffset nowUtc)
    {
        PaidClockPolicy.Observe(null, license.LicenseId, license.DeviceCode, nowUtc);
        string device = Path.Combine(root, license.DeviceCode);
        Directory.CreateDirectory(device);
        string path = Path.Combine(device, license.LicenseId + ".pcl");
        // The lock stays held until the method returns, covering Read, the policy call and Write.
        using var gate = Gate(path + ".lock");
        PaidClockState? current = Read(path, license);
        var decision = PaidClockPolicy.Observe(current, license.LicenseId, license.DeviceCode, nowUtc);
        if (decision.Result == PaidClockResult.Allowed && decision.State != current) Write(path, decision.State);
        return decision;
    }

    private static FileStream Gate(string path)
    {
        // There are up to 60 tries with 15 ms pauses, about 885 ms of waiting in total; the
        // IOException from the last try is not caught by the filter and propagates.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 59) { Thread.Sleep(15); }
        }
        throw new IOException("No se pudo comprobar el reloj de la licencia.");
    }

    private void Write(string path, PaidClockState state)
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(state), encrypted = null!;
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            encrypted = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser);
            // With the 4-byte header, the file is therefore at most 4096 bytes.
            if (encrypted.Length > 4092) throw Invalid();
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(Magic);
                output.Write(encrypted);
                output.Flush(flushToDisk: true);
            }
            // File.Replace swaps an existing state file in one step; Move covers the first write.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted);
            // The temporary file is still present only if a failure came before the replace or
            // move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static InvalidDataException Invalid()
        => new("El estado protegido del reloj de licencia está dañado; conserva el archivo para soporte.");
}
