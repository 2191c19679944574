namespace ControlCfdiFiscal.Core;

public static class Fiscal601Report
{
    /// <summary>
    /// Writes the 601 report (optionally with the state-tax sheets) as a new file and returns its
    /// path: the chosen name, or "-copia-N" beside it when that name is taken. No path, no file.
    /// </summary>
    public static string? SaveNewCopy(string? path, Fiscal601ReportSnapshot snapshot, StateTaxes.StateTaxYearCapture? stateYear, string key)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var destination = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, ".precarga-601-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var sheets = Fiscal601ReportTables.Build(snapshot);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                Fiscal601ReportWorkbook.Write(stream, stateYear is null ? sheets : StateTaxes.StateTaxReportTables.Append(sheets, stateYear, snapshot.Selected.Data.Dossier, snapshot.Profile.Month, key), snapshot.Profile.Month, key);
            var stem = Path.GetFileNameWithoutExtension(destination); var extension = Path.GetExtension(destination);
            // File.Move without overwrite throws when the name exists, so an earlier report is kept.
            for (var i = 0; i < 1000; i++)
            {
                var target = i == 0 ? destination : Path.Combine(folder, $"{stem}-copia-{i}{extension}");
                try { File.Move(temp, target); return target; }
                catch (IOException) when (File.Exists(target)) { }
            }
            throw new IOException("No hay un nombre libre para guardar otra copia del Excel.");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
