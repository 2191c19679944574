namespace ControlCfdiFiscal.Core;

/// <summary>
/// The general workbook classified for one RFC: the reference RFC goes to 'Importador CFDI'!D2,
/// so Emitidos and Recibidos list that RFC's invoices, with every detail sheet.
/// </summary>
internal static class ApprovedExcelExporter
{
    internal static void Export(Stream stream, Dossier dossier, GeneralDownloadCoverage? coverage, string referenceRfc)
    {
        if (string.IsNullOrWhiteSpace(referenceRfc)) throw new ArgumentException("Falta el RFC de referencia.");
        ExcelExporter.WriteGeneral(stream, dossier, GeneralExcelFormat.Complete, coverage, referenceRfc.Trim().ToUpperInvariant());
    }
}
