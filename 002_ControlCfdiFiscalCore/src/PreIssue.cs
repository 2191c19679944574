namespace ControlCfdiFiscal.Core;

/// <summary>Motivo por el que un XML individual no se pudo convertir en fila válida.</summary>
public sealed record PreIssue(string Uuid, string Archivo, string Motivo);
