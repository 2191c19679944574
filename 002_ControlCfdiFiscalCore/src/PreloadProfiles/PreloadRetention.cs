using ControlCfdiFiscal.Core.Platforms;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Impuesto registrado en un profile de preload asistido de retenciones.
/// </summary>
public sealed record PreloadRetentionTax(
    string? Code,
    string? RawCode,
    decimal? Basis,
    decimal? Amount,
    string? PaymentType);

/// <summary>
/// Relación fiscal registrada en un profile de preload asistido de retenciones.
/// </summary>
public sealed record PreloadRetentionRelation(
    string? Type,
    string? Uuid);

/// <summary>
/// Contenido de un profile de preload asistido de retenciones.
/// </summary>
public sealed record PreloadRetention(
    PlatformRetentionDocument Document,
    IReadOnlyList<PreloadRetentionTax> Taxes,
    IReadOnlyList<PreloadRetentionRelation> Relations);
