/*
 * Exercises CiecHttpClient and CiecTlsChain against a local portal process, started through
 * dotnet, that serves the XML files of a temporary folder. Each test builds its ProcessStartInfo
 * through StandIn, passing the folder, the expected password and captcha, and a TLS error code to
 * reply with. The download tests check which files land in the work folder, and what the JSON
 * report records. They also check what is left behind when the login fails. They run only on
 * Windows.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

public class CiecTests
{
    /// <summary>
    /// The portal process receives the same password and captcha as its expected answers, so the
    /// tests log in with these values.
    /// </summary>
    const string Rfc = "AAA010101AAA", Password = "ciec-de-prueba", Captcha = "K7PX2";

    /// <summary>Starts the local sidecar stand-in (stubs/CiecPortal) serving the XML of a folder.</summary>
    static ProcessStartInfo StandIn(string xmlFolder, int tlsErrno = 0)
    {
        // DOTNET_HOST_PATH, when it is set, names the running dotnet host; otherwise "dotnet" is
        // resolved from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
        };
        // The portal program's path comes from an assembly metadata attribute keyed
        // "CiecPortalStandIn". Single throws if that attribute is missing or appears twice.
        var standIn = typeof(CiecTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CiecPortalStandIn").Value!;
        // The order is positional: program, XML folder, password, captcha, then the TLS error
        // code. ArgumentList quotes each argument separately.
        foreach (var argument in new[] { standIn, xmlFolder, Password, Captcha, tlsErrno.ToString() }) start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>Two CFDI received in March 2025, one received in April and one issued in March.</summary>
    static string Portal()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.xml"), CfdiSamples.Invoice("11111111-2222-3333-4444-555555555555", "XAXX010101000", Rfc, 1000m, "2025-03-03T09:00:00"));
        File.WriteAllBytes(Path.Combine(folder, "b.xml"), CfdiSamples.Invoice("66666666-7777-8888-9999-000000000000", "XEXX010101000", Rfc, 250m, "2025-03-31T18:30:00"));
        File.WriteAllBytes(Path.Combine(folder, "c.xml"), CfdiSamples.Invoice("aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee", "XAXX010101000", Rfc, 90m, "2025-04-01T08:00:00"));
        // d.xml is issued by Rfc and c.xml is dated April, so from March's received CFDI only
        // a.xml and b.xml should be downloaded.
        File.WriteAllBytes(Path.Combine(folder, "d.xml"), CfdiSamples.Invoice("12121212-3434-5656-7878-909090909090", Rfc, "XAXX010101000", 500m, "2025-03-10T10:00:00"));
        return folder;
    }

    /// <summary>
    /// Covers March 1 to 31, 2025 for Rfc, with a fresh temporary destination on each call.
    /// </summary>
    static CiecContext March() => new(Rfc, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), false, Directory.CreateTempSubdirectory().FullName);

    // The CIEC work folders must be local Windows paths with a drive letter (SubmissionStoragePath), so the
    // download runs only on Windows.
    [SkippableFact]
    public async Task OneMonthOfReceivedCfdiIsDownloadedAndInventoried()
    {
        Skip.IfNot(OperatingSystem.IsWindows(), "CIEC work folders are Windows paths.");
        var portal = Portal();
        var context = March();
        byte[]? image = null;

        // The captcha callback keeps the image for a later check. It answers in lower case, so a
        // successful download shows that a lower-case answer is accepted.
        var result = await new CiecHttpClient(() => StandIn(portal)).DownloadAsync(context, Password,
            (captcha, _) => { image = captcha.Image; return Task.FromResult(Captcha.ToLowerInvariant()); }, _ => { }, CancellationToken.None);

        try
        {
            Assert.True(result.Ready);
            // Bytes 1 to 3 of a PNG signature are the ASCII letters "PNG".
            Assert.Equal("PNG", Encoding.ASCII.GetString(image!, 1, 3));
            string[] received = ["11111111-2222-3333-4444-555555555555", "66666666-7777-8888-9999-000000000000"];
            Assert.Equal(received, Directory.EnumerateFiles(Path.Combine(result.Folder, "Recibidos")).Select(Path.GetFileNameWithoutExtension).Order());
            Assert.False(Directory.Exists(Path.Combine(result.Folder, "Emitidos")));
            using var report = JsonDocument.Parse(File.ReadAllBytes(result.Report));
            // One plan entry for each of the 31 days from March 1 to 31.
            Assert.Equal(31, report.RootElement.GetProperty("Plan").GetArrayLength());
            // Report rows must list the SHA-256 of a.xml and b.xml, as upper-case hex and in that
            // order.
            Assert.Equal(new[] { "a.xml", "b.xml" }.Select(f => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(portal, f))))),
                report.RootElement.GetProperty("Rows").EnumerateArray().Select(row => row.GetProperty("SHA256").GetString()));
            // The downloaded file must match the portal's b.xml byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(portal, "b.xml")), File.ReadAllBytes(Path.Combine(result.Folder, "Recibidos", received[1] + ".xml")));
            Assert.True(CiecInventoryReceipt.CanTryLocalExport(result.Report));
            // The context read back from the report must equal the checked form of the one used
            // for the download.
            Assert.Equal(context.Checked(), CiecInventoryReceipt.Context(result.Report));
        }
        finally { Directory.Delete(Path.GetDirectoryName(result.Folder)!, true); }
    }

    [SkippableFact]
    public async Task AWrongCaptchaAnswerEndsInTheLoginFailure()
    {
        Skip.IfNot(OperatingSystem.IsWindows(), "CIEC work folders are Windows paths.");
        var context = March();

        // "ZZZZZ" differs from Captcha in any case, so the portal returns the login form again.
        var failure = await Assert.ThrowsAsync<ExplainedIOException>(() => new CiecHttpClient(() => StandIn(Portal())).DownloadAsync(context, Password,
            (_, _) => Task.FromResult("ZZZZZ"), _ => { }, CancellationToken.None));

        Assert.Equal(CiecHttpClient.Failure("ciec-login-form-returned"), failure.Message);
        // The failed login must leave no work folder under the destination's base.
        Assert.Empty(Directory.EnumerateDirectories(CiecWorkspace.BaseFor(context.Destination)));
        Directory.Delete(CiecWorkspace.BaseFor(context.Destination), true);
    }

    /// <summary>
    /// TLS error code 0 lets the download start, 60 yields the certificate message and 7 yields the
    /// network message.
    /// </summary>
    [Theory]
    [InlineData(0, true, "")]
    [InlineData(60, false, CiecTlsChain.CertificateMessage)]
    [InlineData(7, false, CiecTlsChain.NetworkMessage)]
    public async Task TheTlsCheckReplyDecidesWhetherTheDownloadMayStart(int errno, bool ready, string message)
    {
        // The empty string and the final delegate, which always returns 0, are fixed inputs, so
        // only the portal's TLS reply changes between cases.
        var result = await CiecTlsChain.PrepareAsync(() => StandIn(Portal(), errno), "", _ => { }, CancellationToken.None,
            (_, _) => Task.FromResult(0));

        Assert.Equal(new CiecTlsResult(ready, message), result);
    }
}
