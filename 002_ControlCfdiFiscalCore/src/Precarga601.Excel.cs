/*
 * Writes the precarga workbook to a uniquely named temporary file in the target's own directory,
 * then moves it over the target, so a failed export leaves any existing file in place.
 */
namespace ControlCfdiFiscal.Core;

public static class Precarga601Excel
{
    public static void Save(string path, Precarga601Data data, Precarga601Inputs inputs, PreResult result)
    {
        string target = Path.GetFullPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(target)!, ".precarga-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                ExcelExporter.ExportPrecarga601(stream, data, inputs, result);
            // Overwrites the target; the finally block then finds nothing left to delete.
            File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
