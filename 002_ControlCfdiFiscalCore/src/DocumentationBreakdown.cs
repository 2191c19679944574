namespace ControlCfdiFiscal.Core;

/// <summary>Campo XML observado con lenguaje de evidencia.</summary>
public sealed record ObservedXmlField(string Name, string Literal);

/// <summary>Impuesto XML observado con atributos en lenguaje documental.</summary>
public sealed record ObservedTaxDetail(
    string Path,
    string Kind,
    System.Collections.Generic.IReadOnlyList<ObservedXmlField> Fields);

/// <summary>Bloque documental exacto del XML. No determina trato.</summary>
public sealed record DocumentaryBreakdownBlock(
    string Kind,
    string Path,
    string Currency,
    int? ConceptNumber,
    int? PaymentNumber,
    string InvoiceUuid,
    string Installment,
    string OriginState,
    string OriginSha256,
    System.Collections.Generic.IReadOnlyList<ObservedXmlField> Fields,
    System.Collections.Generic.IReadOnlyList<ObservedTaxDetail> Taxes);
