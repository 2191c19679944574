using System.IO;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal;

/// <summary>
/// Excel of the rows behind one preload concept: one sheet with the caption, the taxpayer and the
/// chosen scope (selected or filtered rows), written as a new file that never replaces another.
/// </summary>
internal static class ConceptExcel601
{
    internal sealed record Row(string Nombre, string RFC, string Fecha, string Sentido, string Tipo,
        string Concepto, string Moneda, decimal? Original, decimal? DiferenciaManual,
        decimal? Efectivo, string Metodo, string Forma, string Fuente, string Archivo, string UUID);

    /// <summary>
    /// Writes the rows and returns the path used: the chosen name, or "-copia-N" beside it when
    /// that name is taken.
    /// </summary>
    internal static string SaveNewCopy(string path, string caption, string rfc, string period, string scope, Row[] rows, string company, string regime)
    {
        var table = new Pm601ReportTable(caption, new[] { new object[] { "Nombre contraparte", "RFC", "Fecha", "Sentido", "Tipo", "Concepto", "Moneda", "Original", "Diferencia manual", "Efectivo", "Método", "Forma", "Fuente", "Archivo", "UUID" } }
            .Concat(rows.Select(r => new object[] { r.Nombre, r.RFC, r.Fecha, r.Sentido, r.Tipo, r.Concepto, r.Moneda, r.Original!, r.DiferenciaManual!, r.Efectivo!, r.Metodo, r.Forma, r.Fuente, r.Archivo, r.UUID })));
        var sheets = ExcelExporter.Sheets([], [table], "Precarga · " + regime, rfc, company, period, scope + ": " + rows.Length + " fila(s)", "Partidas del concepto; revisables", DateTimeOffset.UtcNow);
        return Fiscal601ReportWorkbook.SaveNewCopy(path, ".precarga-concepto-", stream => Fiscal601ReportWorkbook.Write(stream, sheets, caption + " · " + rfc + " · " + period));
    }
}
