/*
 * Describes a publication request and its outcome. OutputScope carries the RFC, the issue-date
 * range, the base folder and the PDF flag. Checked validates and normalises the scope, and
 * Includes then keeps documents where that RFC is issuer or receiver and the issue date falls
 * inside the range. OrganizedOutputResult gathers the per-part publications and counters, then
 * derives totals, a review flag and a multi-line summary from them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record OutputScope(string Rfc, DateTime From, DateTime Through, string BaseFolder, bool Pdf = false)
{
    internal OutputScope Checked()
    {
        var rfc = Rfc.Trim().ToUpperInvariant();
        SatDownloadQuery.ValidateRfc(rfc);
        // Only the date parts are compared, so From 2023-05-10 14:00 with Through 2023-05-10 09:00
        // passes; years outside 2017–2100 are rejected.
        if (From.Date > Through.Date || From.Year < 2017 || Through.Year > 2100) throw new ArgumentException("Revisa las fechas de emisión seleccionadas.");
        var folder = SubmissionStoragePath.Check(BaseFolder);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Elige una carpeta base existente.");
        // Returns a copy with a trimmed upper-case RFC, date-only bounds and the checked folder,
        // keeping Pdf. Includes depends on these date-only bounds: a From carrying 14:00 would
        // exclude documents issued that same day.
        return this with { Rfc = rfc, From = From.Date, Through = Through.Date, BaseFolder = folder };
    }
    /// <summary>
    /// Both ends of the range are inclusive, and the RFC match ignores case.
    /// </summary>
    internal bool Includes(CfdiDocument d) =>
        (d.IssuerRfc.Equals(Rfc, StringComparison.OrdinalIgnoreCase) ||
         d.ReceiverRfc.Equals(Rfc, StringComparison.OrdinalIgnoreCase)) &&
        d.IssuedAt.Date >= From && d.IssuedAt.Date <= Through;
}
internal sealed record OrganizedOutputResult(string Root, IReadOnlyList<OrganizedPublication> Deliveries,
    int SelectedDocuments, int OutsideSelection, int RejectedEntries, string SourceBatch)
{
    public string? RecoveryPath { get; init; }
    public bool Interrupted { get; init; }
    public string? Error { get; init; }
    public int TotalParts { get; init; }
    public int ExactDuplicates { get; init; }
    public int EquivalentDuplicates { get; init; }
    public string? InventoryReportPath { get; init; }
    /// <summary>
    /// True if the whole run was interrupted or any part, or its PDF step, reports cancellation.
    /// </summary>
    internal bool WasCancelled => Interrupted || Deliveries.Any(p => p.WasCancelled || p.Pdf?.Cancelled == true);
    internal int AvailableXml => Deliveries.Sum(p => p.AcceptedXml.Count);
    /// <summary>
    /// Accepted XML with any status other than "Publicado" is counted as already existing, as
    /// Summary shows with AvailableXml - NewXml.
    /// </summary>
    internal int NewXml => Deliveries.Sum(p => p.AcceptedXml.Count(x => x.Status == "Publicado"));
    /// <summary>
    /// Counts conflicts over AllXml rather than AcceptedXml, matching any status that starts with
    /// "Conflicto".
    /// </summary>
    internal int XmlConflicts => Deliveries.Sum(p => p.AllXml.Count(x => x.Status.StartsWith("Conflicto", StringComparison.Ordinal)));
    /// <summary>
    /// Any shortfall flags review; for example, 10 selected UUIDs but 8 accepted XML, or 2 of 3
    /// parts delivered.
    /// </summary>
    internal bool NeedsReview => WasCancelled || Error != null || SelectedDocuments == 0 || RejectedEntries > 0 ||
        OutsideSelection > 0 || AvailableXml < SelectedDocuments || Deliveries.Count < TotalParts ||
        Deliveries.Any(p => p.HasXmlConflict || p.Error != null ||
            (p.Pdf?.Items.Any(x => x.Status is "Error" or "Omitido") == true));
    internal int LimitedPdf => Deliveries.Sum(p => p.Pdf?.Items.Count(x => x.Status == "Limitado") ?? 0);
    /// <summary>
    /// Throws instead of returning null when no part produced an Excel file.
    /// </summary>
    internal string FirstExcel => Deliveries.FirstOrDefault(p => p.ExcelPath is not null)?.ExcelPath ??
        throw new IOException("No se publicó un Excel. El lote protegido y los originales se conservan.");
    /// <summary>
    /// Pending is clamped at zero, so 5 selected and 7 accepted reports 0 rather than -2.
    /// </summary>
    internal string Summary =>
        $"{SelectedDocuments} UUID seleccionados; XML aceptados: {AvailableXml}; nuevos: {NewXml}; ya existentes: {AvailableXml - NewXml}; pendientes: {Math.Max(0, SelectedDocuments - AvailableXml)}." +
        $" Partes: {Deliveries.Count}/{TotalParts}. Copias de entrada: {ExactDuplicates} idénticas, {EquivalentDuplicates} equivalentes." +
        $" Conflictos XML (incluidas carpetas emitidos/recibidos): {XmlConflicts}; fuera de RFC/fechas: {OutsideSelection}; rechazos/conflictos de entrada: {RejectedEntries}." +
        (NeedsReview ? " Hay pendientes de revisión." : "") + (Error == null ? "" : "\n" + Error) +
        " Cada Excel contiene solo los UUID aceptados de su parte/mes; las copias clasificadas no se suman." +
        string.Concat(Deliveries.Select(p => "\n" + p.Folder + (p.Error == null ? "" : " — " + p.Error) +
            (p.Pdf == null ? "" : "\n" + p.Pdf.Summary))) +
        "\nOrigen protegido: " + SourceBatch + (RecoveryPath == null ? "" : "\nContinuar pendientes: " + RecoveryPath) +
        (InventoryReportPath == null ? "" : "\nResumen de inventario: " + InventoryReportPath) +
        (WasCancelled ? "\nOperación detenida; las salidas ya publicadas se conservan." : "");
}
