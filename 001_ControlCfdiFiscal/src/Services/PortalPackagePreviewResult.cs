/*
 * Holds the tallies from one local ZIP inspection and renders them as a fixed Spanish report that
 * also states what the check does not cover.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Non-cryptographic counts of a validated ZIP candidate; it does not verify SAT status.</summary>
public sealed record PortalPackagePreviewResult(
    string Sha256, string Period, DateTimeOffset InspectedUtc,
    int XmlFiles, int OtherFiles, int Readable, int Unreadable, int Issued, int Received,
    int SelfIssued, int Foreign, int OutsidePeriod, int DuplicateOccurrences, int ConflictingUuids,
    int DocumentsWithBlockingFindings)
{
    /// <summary>
    /// InspectedUtc is formatted with its own offset and labeled UTC without any conversion.
    /// </summary>
    public string Describe() =>
        $"Revisión local de ZIP · mes de emisión {Period}\n" +
        $"Revisado: {InspectedUtc:yyyy-MM-dd HH:mm:ss} UTC (no es fecha de descarga).\nSHA-256: {Sha256}\n" +
        $"XML: {XmlFiles}; otros archivos: {OtherFiles}. CFDI 4.0 y 3.3 leídos: {Readable}; XML no compatibles o ilegibles: {Unreadable}.\n" +
        $"Respecto al RFC seleccionado: emitidos {Issued}, recibidos {Received}, emitidos y recibidos por el mismo RFC {SelfIssued}, ajenos {Foreign}.\n" +
        $"Fuera del mes de emisión seleccionado: {OutsidePeriod}. Repeticiones de UUID: {DuplicateOccurrences}; UUID con contenido diferente: {ConflictingUuids}.\n" +
        $"Documentos con incidencias bloqueantes del lector: {DocumentsWithBlockingFindings}.\n" +
        "Los conteos incluyen repeticiones; las incidencias pueden coincidir en un mismo documento. La revisión de duplicados se limita a este ZIP.\n" +
        "Integridad ZIP comprobada. No se copiaron XML ni se modificó el expediente. Continúa con la organización y revisión documental.\n" +
        "Procedencia SAT, sellos y estado de cancelación: no verificados. No confirma que el periodo esté completo ni habilita cálculo fiscal. El mes de emisión no sustituye la conciliación de cobros, pagos y REP.";
}
