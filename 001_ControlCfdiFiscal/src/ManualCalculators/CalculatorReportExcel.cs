using System.IO;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>
/// The calculator report as a workbook: one sheet per selected page, written by the shared xlsx
/// writer, which also adds the office letterhead when one is configured.
/// </summary>
public static class CalculatorReportExcel
{
    /// <summary>
    /// details and receipt choose the pages as the preview does. Amounts stay numbers; percents
    /// and pending values are written as the text the report shows.
    /// </summary>
    public static void Export(Stream stream, CalculatorReportSnapshot snapshot, bool details = true, bool receipt = true)
    {
        var sheets = new List<Fiscal601Sheet>();
        var identity = string.Join(" · ", new[] { "Nombre: " + snapshot.DisplayName, snapshot.Identity.IncludeRfc ? "RFC: " + (string.IsNullOrWhiteSpace(snapshot.Identity.Rfc) ? "Pendiente" : snapshot.Identity.Rfc.Trim()) : "", "Periodo: " + snapshot.Period }.Where(x => x.Length > 0));
        var footer = (snapshot.Example ? "Ejemplo ficticio · sustituye datos" : "Cálculo revisable · no declaración") + (snapshot.Identity.IncludeGenerated ? $" · generado el {snapshot.Generated:dd/MM/yyyy}" : "");
        foreach (var page in snapshot.SelectedPages(details, receipt))
        {
            int columns = Math.Max(2, page.Sections.SelectMany(s => s.Rows.Select(r => r.Values.Count + 1).Append(s.Columns?.Count ?? 0)).DefaultIfEmpty(2).Max());
            var sheet = new Fiscal601Sheet(SheetName(page.Name, sheets), columns, 3);
            sheet.Text(Fiscal601RowKind.Title, snapshot.Title);
            sheet.Text(Fiscal601RowKind.Note, identity);
            sheet.Text(Fiscal601RowKind.Note, footer);
            foreach (var section in page.Sections)
            {
                sheet.Text(Fiscal601RowKind.Section, section.Title);
                if (section.Columns is { Count: > 0 } heads) sheet.Add(Fiscal601RowKind.Header, [.. heads]);
                foreach (var line in section.Rows)
                {
                    sheet.Add(Fiscal601RowKind.Normal, [line.Label, .. line.Values.Select(Cell)]);
                    if (line.Note.Length > 0) sheet.Text(Fiscal601RowKind.Note, line.Note);
                }
            }
            if (page.Notes.Count > 0)
            {
                sheet.Text(Fiscal601RowKind.Section, "Notas y alcance");
                foreach (var note in page.Notes) sheet.Text(Fiscal601RowKind.Note, note);
            }
            sheets.Add(sheet);
        }
        Fiscal601ReportWorkbook.Write(stream, sheets, snapshot.Title + " · " + snapshot.Period);
    }

    static object? Cell(ReportValue value) => value.Value is decimal amount && value.Format is not ("percent" or "fractionPercent")
        ? new Fiscal601Cell(amount, Coefficient: value.Format == "coefficient")
        : value.Text;

    /// <summary>At most 31 characters, no []:*?/\ and unique without regard to case, as Excel requires.</summary>
    static string SheetName(string name, List<Fiscal601Sheet> taken)
    {
        var clean = new string(name.Select(c => "[]:*?/\\".Contains(c) ? '-' : c).ToArray()).Trim('\'', ' ');
        if (clean.Length == 0) clean = "Hoja";
        var result = clean.Length > 31 ? clean[..31] : clean;
        for (int i = 2; taken.Any(x => x.Name.Equals(result, StringComparison.OrdinalIgnoreCase)); i++)
            result = (clean.Length > 28 ? clean[..28] : clean) + "~" + i;
        return result;
    }
}
