using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Instantánea de un intento: RFC y rango solicitados, origen, resultado del flujo general SAT,
/// lote documental, cobertura de la descarga y conteo de XML locales.
/// Se considera completa cuando los XML terminaron localmente, sin rechazados ni incidencias.
/// </summary>
internal sealed record SatXmlPublicationSnapshot(
    string? Rfc,
    System.DateOnly From,
    System.DateOnly Through,
    string? Source,
    GeneralSatWorkflowResult State,
    ControlCfdiFiscal.Core.DocumentaryBatch Batch,
    ControlCfdiFiscal.Core.GeneralDownloadCoverage Coverage,
    SatLocalXmlCount Count)
{
    /// <summary>
    /// All three conditions must hold. One rejected XML or any recorded issue keeps the attempt
    /// incomplete, even after local XML finished.
    /// </summary>
    internal bool Complete => State.XmlLocallyFinished && Count.Rejected == 0 && Count.Issue == null;
}
