using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core;

public sealed record PaymentLink(
    int PaymentNumber,
    DateTime Date,
    string PaymentCurrency,
    decimal PaymentAmount,
    string InvoiceUuid,
    string InvoiceCurrency,
    string? Installment,
    decimal PreviousBalance,
    decimal Paid,
    decimal Remaining);

public sealed record CfdiDocument(
    string Uuid,
    DateTime IssuedAt,
    string Type,
    string IssuerRfc,
    string IssuerName,
    string ReceiverRfc,
    string ReceiverName,
    string Currency,
    decimal? ExchangeRate,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    string? PaymentMethod,
    string? PaymentForm,
    string? Usage,
    IReadOnlyList<ConceptLine> Concepts,
    IReadOnlyList<TaxLine> Taxes,
    IReadOnlyList<RelatedInvoice> Relations,
    IReadOnlyList<PaymentLink> Payments,
    IReadOnlyList<Finding> Findings,
    string[] Complements)
{
    /// <summary>
    /// Checks the same-taxpayer case first, so a document whose issuer and receiver are both the
    /// profile's RFC is labelled "Emitido y recibido" instead of only "Emitido"; any other document
    /// is "RFC ajeno". Matching is exact string equality, so RFC case and spacing must agree.
    /// </summary>
    public string Direction(TaxpayerProfile profile) =>
        IssuerRfc == profile.Rfc && ReceiverRfc == profile.Rfc
            ? "Emitido y recibido"
            : IssuerRfc == profile.Rfc
                ? "Emitido"
                : ReceiverRfc == profile.Rfc ? "Recibido" : "RFC ajeno";

    /// <summary>Tipo de comprobante en forma legible para la interfaz.</summary>
    public string TypeLabel => Type switch
    {
        "I" => "Ingreso",
        "E" => "Egreso / nota de crédito",
        "P" => "Pago",
        "N" => "Nómina",
        "T" => "Traslado",
        _ => Type
    };
}

/// <summary>Comprobante importado con hallazgos del catálogo y estado de revisión.</summary>
public sealed class ImportedDocument
{
    /// <summary>
    /// null! only satisfies the compiler; every creator must set Document in the initializer.
    /// </summary>
    public CfdiDocument Document { get; init; } = null!;
    public string FileName { get; init; } = "";

    /// <summary>SHA-256 del XML crudo; identifica el documento y detecta reimportaciones. Vacío si nunca se guardó.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>XML tal como entró, sin modificar. Permite reabrir en emisor/receptor y verificar el
    /// Complemento. Vacío en documentos guardados con una versión anterior de la aplicación.</summary>
    public byte[] OriginalXml { get; init; } = [];

    public List<Finding> Findings { get; init; } = [];
    /// <summary>
    /// JsonInclude lets System.Text.Json restore these internal setters on load; without it the
    /// review state would come back as its default.
    /// </summary>
    [JsonInclude]
    public ReviewState Review { get; internal set; }
    [JsonInclude]
    public string ReviewReason { get; internal set; } = "";

    /// <summary>Trazabilidad de las consultas independientes al SAT por UUID. Nunca sobrescribe el XML original.</summary>
    [JsonInclude]
    public SatQueryHistory SatHistory { get; internal set; } = null!;

    /// <summary>
    /// Computed from Findings on every read and kept out of JSON, so a stored file never holds a
    /// stale flag; true as soon as any single finding blocks review, false for an empty list.
    /// </summary>
    [JsonIgnore]
    public bool BlocksReview => Findings.Any(x => x.BlocksReview);
}
