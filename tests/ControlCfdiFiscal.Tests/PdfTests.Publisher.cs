/*
 * Checks that publishing organised CFDI PDFs with combine set stops at the licence refusal and
 * leaves its output folder empty. It uses the helpers from the other PdfTests part.
 */
using System.Reflection;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

public partial class PdfTests
{
    [Fact]
    public void OrganizedOutputPdfsAreRefused()
    {
        NoLicenceInstalled();
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Refusal, Assert.Throws<InvalidOperationException>(() => CfdiPdfPublisher.Publish(null!, folder, combine: true)).Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

}
