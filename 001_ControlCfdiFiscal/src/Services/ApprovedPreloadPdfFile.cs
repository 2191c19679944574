using System.IO;
using ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Saves the approved preload PDF to a file that must not exist yet.
/// </summary>
public static class ApprovedPreloadPdfFile
{
    public static void SaveNew(string path, ApprovedPreloadPdf report)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(report);
        LicensingAccess.RequirePdfOrPrint();
        // The PDF is written to a unique temporary file beside the target and then moved without
        // overwrite, so an existing file is never replaced and a failed render leaves nothing behind.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        bool created = false;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                ApprovedPreloadPdfRenderer.Export(stream, report);
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            if (created && File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
