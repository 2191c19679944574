using System.Globalization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// The preload book: a "Papel de trabajo" sheet laid out like the reference book (each binding on
/// its own row, months in B to M, total in N, each value linked to its line in "Detalle calculo"),
/// followed by one sheet per snapshot table.
/// </summary>
internal static class PreloadBookWorkbook
{
    internal static void Write(Stream stream, PreloadBookSnapshot snapshot)
    {
        var context = snapshot.Context; var taxpayer = context.Taxpayer;
        var book = new Fiscal601Sheet("Papel de trabajo", 14, 5);
        book.Text(Fiscal601RowKind.Title, "PAPEL DE TRABAJO · " + Path.GetFileNameWithoutExtension(snapshot.Template).Replace('_', ' ').ToUpperInvariant());
        book.Text(Fiscal601RowKind.Note, taxpayer.Rfc + " · " + context.Key + " · Ejercicio " + taxpayer.Year + " · Mes seleccionado " + taxpayer.Month.ToString("00") + " · MXN · precarga revisable");
        book.Text(Fiscal601RowKind.Note, "Vacío o \"Sin datos\" = pendiente, no cero. Cada importe enlaza a su renglón en Detalle calculo con origen y UUID.");
        book.Add(Fiscal601RowKind.Header, ["Concepto", .. CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.AbbreviatedMonthNames.Take(12).Select(x => x.ToUpperInvariant()), "Total"]);
        book.Add(Fiscal601RowKind.Header, ["Mes", .. Enumerable.Range(1, 12).Select(x => (object)x), "Suma de meses con dato"]);
        foreach (var (row, binding) in snapshot.Layout.OrderBy(x => x.Key))
        {
            // Layout rows are worksheet rows, so the gap up to each row stays empty.
            while (book.Rows.Count < row - 1) book.Rows.Add(new Fiscal601Row(Fiscal601RowKind.Normal, []));
            var cells = new List<Fiscal601Cell> { new(binding.Label) };
            var values = new object?[12];
            for (int month = 1; month <= 12; month++)
            {
                var cell = snapshot.Cells.FirstOrDefault(x => x.Row == row && x.Month == month);
                values[month - 1] = cell?.Value;
                cells.Add(new Fiscal601Cell(cell?.Value, cell is null ? null : "'Detalle calculo'!C" + cell.DetailRow));
            }
            var numbers = values.Where(x => x is decimal or int or long).Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).ToArray();
            cells.Add(new Fiscal601Cell(binding.Sum && numbers.Length > 0 ? new Fiscal601Formula($"SUM(B{row}:M{row})", numbers.Sum()) : ""));
            book.Rows.Add(new Fiscal601Row(binding.Key.StartsWith("Concept:", StringComparison.Ordinal) || binding.Key == "Total" ? Fiscal601RowKind.Quantity : Fiscal601RowKind.Normal, cells));
        }
        var sheets = ExcelExporter.Sheets([book], snapshot.Tables, "Libro de precarga " + context.Key, taxpayer.Rfc, "", taxpayer.Period, "Precarga revisable; no es declaración", snapshot.Template, DateTimeOffset.UtcNow);
        Fiscal601ReportWorkbook.Write(stream, sheets, taxpayer.Month, context.Key);
    }
}
