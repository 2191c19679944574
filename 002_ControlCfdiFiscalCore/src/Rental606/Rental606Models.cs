/*
 * Immutable records carry one computation: obligations hold per-period amounts and pending items,
 * a result groups them with arithmetic and warnings, and a snapshot stamps that result with its
 * inputs, fingerprint and report tables.
 */
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Rental606;

public sealed record Rental606Obligation(
    string Code,
    string Name,
    string Period,
    decimal? Caused,
    decimal? Preliminary,
    decimal? Reviewed,
    decimal? Credit,
    IReadOnlyList<string> Pending,
    IReadOnlyList<string> SourceIds)
{
    /// <summary>
    /// Null when Reviewed is null; otherwise only the reviewed amount goes through
    /// Pf612Rules.PayPesos, so Caused and Preliminary never affect it.
    /// </summary>
    public decimal? PaymentPesos => Reviewed is { } reviewed ? Pf612Rules.PayPesos(reviewed) : null;
}

public sealed record Rental606Result(
    string Rfc,
    string IsrPeriod,
    string VatPeriod,
    Rental606Arithmetic Arithmetic,
    IReadOnlyList<Rental606Obligation> Obligations,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Constant false, whatever the obligations or warnings contain.
    /// </summary>
    public bool ReadyForDeclaration => false;
}

public sealed record Rental606Snapshot(
    string Rfc,
    string Company,
    string Period,
    string ModuleLabel,
    string Rules,
    DateTimeOffset GeneratedUtc,
    string State,
    string InputFingerprint,
    string InputsJson,
    Rental606Result Result,
    IReadOnlyList<Pm601ReportTable> Tables);
