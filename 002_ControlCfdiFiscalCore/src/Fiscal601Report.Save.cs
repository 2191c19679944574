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
        var sheets = Fiscal601ReportTables.Build(snapshot);
        return Fiscal601ReportWorkbook.SaveNewCopy(path, ".precarga-601-", stream => Fiscal601ReportWorkbook.Write(stream,
            stateYear is null ? sheets : StateTaxes.StateTaxReportTables.Append(sheets, stateYear, snapshot.Selected.Data.Dossier, snapshot.Profile.Month, key),
            snapshot.Profile.Month, key));
    }
}
