using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>Resultado completo del cálculo para que la vista lo muestre y lo exporte.</summary>
public sealed record LatePaymentResult(
    decimal Original,
    DateOnly Due,
    DateOnly Payment,
    decimal Factor,
    decimal Update,
    decimal Updated,
    decimal Surcharge,
    decimal Total,
    decimal PaymentPesos,
    string DueIndexMonth,
    string PaymentIndexMonth,
    decimal? DueIndex,
    decimal? PaymentIndex,
    IReadOnlyList<LatePaymentPeriod> Periods,
    decimal RateSum,
    string CatalogMonth,
    string CatalogSource)
{
    /// <summary>Estado de publicación, para la pestaña Fuentes.</summary>
    public DofPublication? PaymentIndexPublication { get; init; }
}

/// <summary>
/// Resultado de evaluar un borrador. no ser un número es un estado del producto, no una excepción
/// (invariante del proyecto): Pendiente lleva el campo del faltante y por qué no se calcula.
/// </summary>
public sealed record LatePaymentEvaluation(
    LatePaymentResult? Result,
    string Field,
    string Error)
{
    /// <summary>
    /// Builds the pending state: Result is always null here, and field names the missing input
    /// while error says why no number is produced. A null Result is how callers tell a pending
    /// evaluation from a calculated one, without catching an exception.
    /// </summary>
    public static LatePaymentEvaluation Pending(string field, string error)
        => new(null, field, error);
}
