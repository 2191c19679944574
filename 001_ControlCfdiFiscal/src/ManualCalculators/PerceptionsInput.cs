/*
 * Holds the inputs for a manual perceptions calculation as an immutable record whose values are
 * set only through object initializers. Nullable numbers let a caller leave a value unset, which
 * stays distinct from zero. The lists and text modes start with defaults, so an initializer may
 * omit them.
 */
using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>Datos de entrada del cálculo manual de percepciones.</summary>
public sealed record PerceptionsInput
{
    public DateOnly PaymentDate { get; init; }
    public DateOnly Start { get; init; }
    public DateOnly End { get; init; }
    /// <summary>
    /// These nullable amounts stay null when omitted rather than reading as zero.
    /// </summary>
    public decimal? Daily { get; init; }
    public decimal? Days { get; init; }
    public decimal? HoursPerDay { get; init; }
    public decimal? Uma { get; init; }
    public decimal? Minimum { get; init; }
    public decimal? Factor { get; init; }
    public bool MinimumWorker { get; init; }
    public decimal? ActualSbc { get; init; }
    /// <summary>
    /// Starts as an empty list, so a caller that omits it still gets a list to enumerate.
    /// </summary>
    public IReadOnlyList<ExtraDay> ExtraDays { get; init; } = [];
    /// <summary>
    /// Non-nullable numbers from here on fall back to zero when not set.
    /// </summary>
    public int Sundays { get; init; }
    public decimal VacationDays { get; init; }
    public decimal VacationPercent { get; init; }
    public decimal AguinaldoDays { get; init; }
    public decimal Ptu { get; init; }
    public decimal Punctuality { get; init; }
    public decimal Attendance { get; init; }
    public decimal Bonus { get; init; }
    public decimal Pantry { get; init; }
    public decimal Saving { get; init; }
    public decimal UsedVacationExempt { get; init; }
    public decimal UsedAguinaldoExempt { get; init; }
    public decimal UsedPtuExempt { get; init; }
    public bool GeneralBenefits { get; init; }
    public bool FactorIncludesBenefits { get; init; }
    public bool PantrySocial { get; init; }
    public bool SocialRequirements { get; init; }
    public decimal? AnnualSalary { get; init; }
    public decimal? AnnualSocial { get; init; }
    public decimal SocialExemptUsed { get; init; }
    /// <summary>
    /// Plain text defaulting to "Cash"; nothing in this record restricts it to particular values.
    /// </summary>
    public string SavingIsr { get; init; } = "Cash";
    public string SavingImss { get; init; } = "Cash";
    public IReadOnlyList<Benefit> Benefits { get; init; } = [];
    public SalaryPeriod Period { get; init; }
    public bool AdditionalPayment { get; init; }
    public bool OnlyMinimumInMonth { get; init; }
    public bool SavingInCash { get; init; }
    public decimal PriorTaxable { get; init; }
    public decimal PriorIsr { get; init; }
    public decimal PriorSubsidy { get; init; }
    public decimal OtherMonthSubsidy { get; init; }
    public decimal OtherDeduction { get; init; }
    public decimal? RiskPercent { get; init; }
    /// <summary>
    /// Unlike the other lists, this one has no default and stays null when not given.
    /// </summary>
    public IReadOnlyList<SalarySegment>? CotisationSegments { get; init; }
    /// <summary>
    /// Defaults to "automatic"; ManualWorkerQuota and ManualEmployerQuota stay null unless a caller
    /// sets them.
    /// </summary>
    public string QuotaMode { get; init; } = "automatic";
    public decimal? ManualWorkerQuota { get; init; }
    public decimal? ManualEmployerQuota { get; init; }
    /// <summary>
    /// Defaults to "automatic"; ManualIsr stays null unless a caller sets it.
    /// </summary>
    public string IsrMode { get; init; } = "automatic";
    public decimal? ManualIsr { get; init; }
}
