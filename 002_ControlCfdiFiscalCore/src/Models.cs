/*
 * Declares shared enumerations for review state, taxpayer kind, SAT access mode, SAT query and
 * document outcomes, cancellation data, and download direction, requested state and content.
 */
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core;

public enum ReviewState { Pendiente, Revisado, Excluido }
public enum TaxpayerKind { PersonaFisica, PersonaMoral }
public enum SatAccessMode { CiecPortal, EfirmaPortal, EfirmaWebService }
/// <summary>
/// JsonStringEnumConverter writes these four SAT enumerations by member name, so renaming a member
/// changes stored JSON and stops older text from parsing.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SatQueryOutcome>))]
public enum SatQueryOutcome
{
    NoConsultado,
    RespuestaRecibida,
    ConsultaFallida
}

[JsonConverter(typeof(JsonStringEnumConverter<SatDocumentState>))]
public enum SatDocumentState
{
    Desconocido,
    Vigente,
    Cancelado,
    NoEncontrado
}

[JsonConverter(typeof(JsonStringEnumConverter<SatCancelability>))]
public enum SatCancelability
{
    Desconocida,
    NoCancelable,
    SinAceptacion,
    ConAceptacion
}

[JsonConverter(typeof(JsonStringEnumConverter<SatCancellationProcess>))]
public enum SatCancellationProcess
{
    Desconocido,
    SinSolicitud,
    EnProceso,
    SolicitudRechazada,
    PlazoVencido,
    CanceladoConAceptacion,
    CanceladoSinAceptacion
}

public enum SatDownloadDirection { Emitidos, Recibidos }
public enum SatRequestedDocumentState { Vigente, Cancelado, Todos }

public enum SatDownloadContent
{
    Cfdi,
    Metadata
}
