/*
 * Immutable value-equality records describing one state's tax rule for a year and month span, with
 * optional rate and deduction, plus extra components set through an init-only list.
 */
namespace ControlCfdiFiscal.Core.StateTaxes;

public sealed record StateTaxRule(
    string State,
    StateTaxKind Kind,
    int Year,
    int FromMonth,
    int ThroughMonth,
    StateTaxRuleStatus Status,
    decimal? Rate,
    string Source,
    string Scope,
    string Mode,
    string Validation,
    StateTaxMoment Moment = StateTaxMoment.Paid,
    decimal? PeriodDeduction = null,
    StateTaxFrequency Frequency = StateTaxFrequency.Monthly)
{
    /// <summary>
    /// Starts empty, so a rule built without components can be iterated without a null check.
    /// </summary>
    public IReadOnlyList<StateTaxComponent> AdditionalComponents { get; init; } = [];
}

public sealed record StateTaxComponent(
    string Name,
    decimal RateOnTax,
    string Source,
    decimal? TheoreticalBaseRate = null);
