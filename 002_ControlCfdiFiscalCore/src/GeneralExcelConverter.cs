/*
 * Turns a set of CFDI XML inputs into an Excel workbook written to a caller-supplied stream.
 * Convert wraps the paths in a visit delegate run by XmlBatchImporter and passes it to
 * ConvertCaptured. ConvertCaptured checks the stream and format, loads the captured files into a
 * DocumentaryBatch, and hands that batch to Export. Export writes nothing for a cancelled batch;
 * otherwise it picks one of three exporters based on coverage and a reference RFC.
 */
namespace ControlCfdiFiscal.Core;

public sealed class GeneralExcelConverter
{
    public GeneralConversionResult Convert(
        IEnumerable<string> paths,
        Stream destination,
        CancellationToken cancellation = default,
        Action<int>? progress = null,
        GeneralExcelFormat format = GeneralExcelFormat.Complete)
        => ConvertCaptured(destination, (accept, record) => new XmlBatchImporter().Visit(paths, accept, record, cancellation, progress), format);

    internal GeneralConversionResult ConvertCaptured(
        Stream destination,
        Func<Action<string, byte[]>, Action<ImportOutcome>, XmlBatchResult> visit,
        GeneralExcelFormat format,
        GeneralDownloadCoverage? coverage = null,
        Func<CfdiDocument, string?>? rejection = null)
    {
        Validate(destination, format);
        var batch = new DocumentaryBatchLoader().LoadCaptured(visit, rejection, false);
        Export(batch, destination, format, coverage);
        return batch.Result;
    }

    internal void Export(
        DocumentaryBatch batch,
        Stream destination,
        GeneralExcelFormat format = GeneralExcelFormat.Complete,
        GeneralDownloadCoverage? coverage = null,
        IEnumerable<ImportOutcome>? publication = null,
        string? referenceRfc = null)
    {
        ArgumentNullException.ThrowIfNull(batch);
        Validate(destination, format);
        // A cancelled batch returns before anything is written, so the destination stream is left
        // as it was received.
        if (batch.Result.WasCancelled) return;

        // Download callers pass explicit coverage. Local callers use the
        // batch default.
        coverage ??= batch.DownloadCoverage;
        var dossier = batch.ForExcel();
        // Publication outcomes are appended to the dossier's outcome list before export, so they
        // appear next to the batch's own outcomes.
        if (publication is not null) dossier.Outcomes.AddRange(publication);
        // Explicit coverage, then batch coverage, takes precedence over referenceRfc. The approved
        // exporter runs only when both coverages are null and an RFC is given.
        if (coverage is null && referenceRfc is not null)
            ApprovedExcelExporter.Export(destination, dossier, null, referenceRfc);
        else if (coverage is null) ExcelExporter.ExportGeneral(destination, dossier, format);
        else ExcelExporter.ExportGeneralDownload(destination, dossier, format, coverage);
    }

    private static void Validate(Stream destination, GeneralExcelFormat format)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("El destino Excel no admite escritura.");
        // Enum.IsDefined also rejects numeric values cast to the enum that match no declared
        // member.
        if (!Enum.IsDefined(format)) throw new ArgumentException("Formato Excel desconocido.");
    }
}
