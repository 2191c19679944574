/*
 * Holds the shared no-licence helpers and one test per PDF export path: the regime reports, the
 * fiscal summary, the CFDI invoice and the approved preload file. Every test first asserts that no
 * licence file exists, then requires the exact refusal text and no output.
 */
using System.Reflection;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

/// <summary>
/// Without a paid licence every PDF path stops at its own licence check, before any document work,
/// and writes nothing. The snapshots are never read, so none is built here.
/// </summary>
public partial class PdfTests
{
    /// <summary>
    /// Every path must throw this exact text. Comparing the message keeps some unrelated
    /// InvalidOperationException from passing the test.
    /// </summary>
    const string Refusal = "PDF e impresión disponibles con licencia anual.";

    /// <summary>
    /// Reads LicensingAccess's private static LicensePath field by reflection and asserts that no
    /// file is there, so the tests fail up front on a licensed machine. If the field is renamed,
    /// the null-forgiving GetField call throws a NullReferenceException.
    /// </summary>
    static void NoLicenceInstalled() => Assert.False(File.Exists((string)typeof(LicensingAccess)
        .GetField("LicensePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!));

    /// <summary>
    /// Runs an exporter into a fresh MemoryStream and requires both the refusal and a length of
    /// zero, so nothing is written before the check.
    /// </summary>
    static void Refused(Action<Stream> export)
    {
        NoLicenceInstalled();
        using var destination = new MemoryStream();
        Assert.Equal(Refusal, Assert.Throws<InvalidOperationException>(() => export(destination)).Message);
        Assert.Equal(0, destination.Length);
    }

    [Fact] public void Pm601ReportIsRefused() => Refused(d => Pm601PdfRenderer.Export(d, null!));
    [Fact] public void ResicoReportIsRefused() => Refused(d => ResicoPdfRenderer.Export(d, null!));
    [Fact] public void Pf612ReportIsRefused() => Refused(d => Pf612PdfRenderer.Export(d, null!));
    [Fact] public void PlatformReportIsRefused() => Refused(d => PlatformPdfRenderer.Export(d, null!));
    [Fact] public void Rental606ReportIsRefused() => Refused(d => Rental606PdfRenderer.Export(d, null!));

    [Fact]
    public void FiscalSummaryIsRefused() => Refused(d => FiscalSummaryPdf.Export(d, [], "AAA010101AAA", "2025-03", "PM601",
        "Borrador", "Reglas", DateTimeOffset.UtcNow, "huella"));

    [Fact]
    public void CfdiInvoicePdfIsRefused()
    {
        NoLicenceInstalled();
        Assert.Equal(Refusal, Assert.Throws<InvalidOperationException>(() => CfdiInvoicePdfRenderer.Render(null!)).Message);
    }

    [Fact]
    public void ApprovedPreloadPdfIsRefusedAndNothingIsLeft()
    {
        NoLicenceInstalled();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The report's amounts are arbitrary because only the refusal and the empty folder are
        // checked.
        var report = new ApprovedPreloadPdf("PM 601", "Empresa de prueba", "AAA010101AAA", "2025-03", 100m, null, 16m, 116m, [], []);
        Assert.Equal(Refusal, Assert.Throws<InvalidOperationException>(() => ApprovedPreloadPdfFile.SaveNew(Path.Combine(folder, "precarga.pdf"), report)).Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }
}
