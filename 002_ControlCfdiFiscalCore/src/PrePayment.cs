namespace ControlCfdiFiscal.Core;

/// <summary>
/// Una liga de un Pago (REP) hacia uno de sus documentos relacionados. Varios renglones pueden compartir
/// (<see cref="Uuid"/>, <see cref="Pago"/>): uno por cada documento relacionado.
/// </summary>
public sealed record PrePayment(
    string Uuid,
    int Pago,
    int Renglon,
    DateTime FechaPago,
    string? Sentido,
    string IdDocumento,
    string? Forma,
    string MonedaP,
    decimal? MontoP,
    decimal? TipoCambioP,
    string? MonedaDR,
    decimal? EquivalenciaDR,
    string? Parcialidad,
    decimal? SaldoAnterior,
    decimal? ImpPagado,
    decimal? SaldoInsoluto,
    decimal? PagadoMxn,
    string? Estado);
