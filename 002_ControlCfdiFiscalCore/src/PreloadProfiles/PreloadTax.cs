namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Impuesto homologado para preparación fiscal.
/// </summary>
public sealed record PreloadTax(
    string Kind,
    string Code,
    string Factor,
    decimal? Rate,
    decimal? Basis,
    decimal? Amount);
