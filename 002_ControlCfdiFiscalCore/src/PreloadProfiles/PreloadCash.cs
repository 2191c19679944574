namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Representa un pago o desembolso cash-basis sin mezclarlo con una venta facturada.
/// </summary>
/// <param name="Key">Llave determinista del registro.</param>
/// <param name="SourceUuid">UUID del complemento de pago o egreso origen.</param>
/// <param name="InvoiceUuid">UUID de factura asociada cuando existe.</param>
/// <param name="Source">Origen inferido del pago.</param>
/// <param name="Direction">Dirección cash-basis.</param>
/// <param name="Period">Periodo mensual en AAAA-MM.</param>
/// <param name="Date">Fecha del pago si está disponible.</param>
/// <param name="CurrencyP">Moneda P del complemento cuando aplica.</param>
/// <param name="CurrencyDr">Moneda original del documento relacionado.</param>
/// <param name="PaidDr">Monto pagado del documento relacionado.</param>
/// <param name="PaidMxn">Monto pagado convertido a MXN.</param>
/// <param name="NetBasis">Base neta disponible solo cuando el comprobante la publica.</param>
/// <param name="Installment">Número de parcialidad.</param>
/// <param name="Previous">Saldo anterior.</param>
/// <param name="Remaining">Saldo insoluto.</param>
/// <param name="ExchangeRate">Tipo de cambio conocido.</param>
/// <param name="Equivalence">Equivalencia conocida.</param>
/// <param name="Taxes">Impuestos soportados por la estructura.</param>
/// <param name="LinkValid">Indica consistencia entre CFDI y complemento.</param>
/// <param name="VatComplete">Indica integridad mínima de campos requeridos.</param>
/// <param name="ExpenseCandidate">Marca candidatos de erogación sujetos a revisión.</param>
/// <param name="Status">Estado determinístico del almacenamiento.</param>
public sealed record PreloadCash(
    string Key,
    string SourceUuid,
    string InvoiceUuid,
    string Source,
    string Direction,
    string Period,
    DateTime? Date,
    string CurrencyP,
    string CurrencyDr,
    decimal? PaidDr,
    decimal? PaidMxn,
    decimal? NetBasis,
    string Installment,
    decimal? Previous,
    decimal? Remaining,
    decimal? ExchangeRate,
    decimal? Equivalence,
    IReadOnlyList<PreloadTax> Taxes,
    bool LinkValid,
    bool VatComplete,
    bool? ExpenseCandidate,
    string Status)
{
    /// <summary>
    /// Indica si el pago tiene perfil de candidato salvo documentación/deducibilidad (opcional).
    /// </summary>
    public bool? VatCandidate { get; init; }

    /// <summary>
    /// Forma de pago SAT del documento relacionado. Por defecto vacío.
    /// </summary>
    public string PaymentForm { get; init; } = "";
}
