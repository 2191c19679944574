namespace ControlCfdiFiscal.Core;

/// <summary>
/// Renglón de impuesto por comprobante para integrar el PM-601.
/// </summary>
public sealed record Pm601Tax(
    string Source,
    string Uuid,
    string? InvoiceUuid,
    string Direction,
    DateTime Date,
    string Currency,
    string Kind,
    string Tax,
    string Factor,
    decimal? Rate,
    decimal? BaseMxn,
    decimal? AmountMxn,
    string Status,
    string PeriodOnly = "");
