using System.Collections.Generic;
using System.Linq;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>A documentary fact still missing for the declaration profile.</summary>
public sealed record PreloadMissingField(string Key, string Concept);

/// <summary>A metric already calculated from CFDI.</summary>
public sealed record PreloadMetric(
    string Code,
    string Name,
    decimal? Value,
    string Origin,
    string Uuids);

/// <summary>An ISR or VAT line from the book, without a legal-payment qualifier.</summary>
public sealed record PreloadConcept(
    string Code,
    string Name,
    decimal? Caused,
    decimal? Payable,
    decimal? Favor,
    string Formula,
    IReadOnlyList<string> Pending,
    IReadOnlyList<string> Assumptions,
    IReadOnlyList<string> Uuids)
{
    /// <summary>
    /// Estado documental. No equivale a listo para declarar.
    /// </summary>
    public string State => Payable is null
        ? "Pendiente"
        : Assumptions.Any(s => s.StartsWith("SUPUESTO SIN FUENTES:"))
            ? "Estimación XML · incluye 0 supuestos"
            : Assumptions.Any(s => s.StartsWith("ESTIMACIÓN XML:"))
                ? "Estimación XML sin ajustes"
                : "Estimación revisable";

    /// <summary>Importe a pagar expresado en pesos según las reglas RESICO.</summary>
    public decimal? PaymentPesos => Payable is { } value
        ? ControlCfdiFiscal.Core.Resico.ResicoRules.PayPesos(value)
        : null;
}

/// <summary>
/// Resultado de libro estricto. El boundary <see cref="ReadyForDeclaration"/> queda falso hasta
/// tener un perfil campo por campo; la presentación de renta no se infiere desde XML.
/// </summary>
public sealed record PreloadResult(
    PreloadContext Context,
    string Rules,
    string IsrPeriod,
    string VatPeriod,
    IReadOnlyList<PreloadConcept> Concepts,
    IReadOnlyList<PreloadMetric> Metrics,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Delegates to PreloadBookPresentation.Total; nullability follows that helper, so a null total
    /// means no figure, not zero. It does not change ReadyForDeclaration.
    /// </summary>
    public decimal? ThreeConceptTotal => PreloadBookPresentation.Total(this);

    /// <summary>No existe perfil jurídico activo; la carga sigue siendo borrador aunque existan totales.</summary>
    public bool ReadyForDeclaration => false;

    /// <summary>
    /// Defaults to an empty list so callers can enumerate without a null check; set through an
    /// initializer when the profile still lacks documentary facts.
    /// </summary>
    public IReadOnlyList<PreloadMissingField> MissingFields { get; init; } = [];

    /// <summary>
    /// Empty by default; an initializer can replace it, but a with-expression copies the existing
    /// list when it is not reassigned.
    /// </summary>
    public IReadOnlyList<string> TextContractChanges { get; init; } = [];
}
