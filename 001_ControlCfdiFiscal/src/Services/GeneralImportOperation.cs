/*
 * Converts the source files into one complete .xlsx workbook through a temporary file. The
 * temporary file replaces the destination only when the run finishes without cancellation.
 */
using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class GeneralImportOperation
{
    internal static GeneralConversionResult Convert(string[] sources, string destination, CancellationToken cancellation, Action<int>? progress = null)
    {
        string full = Path.GetFullPath(destination);
        if (!string.Equals(Path.GetExtension(full), ".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("El destino debe ser un archivo .xlsx.");
        // The GUID suffix makes the temporary name unique, and CreateNew fails rather than reuse
        // an existing file.
        string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            cancellation.ThrowIfCancellationRequested();
            GeneralConversionResult result;
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                result = new GeneralExcelConverter().Convert(sources, stream, cancellation, progress, GeneralExcelFormat.Complete);
            cancellation.ThrowIfCancellationRequested();
            // A cancelled result is returned without touching the destination. The finally block
            // then deletes any leftover temporary file, including after a failed conversion.
            if (!result.WasCancelled) File.Move(temporary, full, overwrite: true);
            return result;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
