/*
 * Two immutable records with value equality: one carries the inputs of a salary calculation, with
 * unset amounts left null, and one holds its results.
 */
using System.Collections.Generic;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>
/// Nullable amounts let callers leave values unset, and Segments holds a read-only list of
/// SalarySegment entries.
/// </summary>
public sealed record SalaryInput(
    int Year,
    int PaymentMonth,
    SalaryPeriod Period,
    decimal? Salary,
    decimal? Bonus,
    decimal? Gratuity,
    decimal? OtherDeduction,
    decimal? Sbc,
    decimal? RiskPercent,
    decimal? PeriodDays,
    decimal? PeriodIncapacity,
    decimal? PeriodAbsence,
    bool DailyMinimum,
    bool OnlyMinimumInMonth,
    decimal? SubsidyAlreadyApplied,
    string Worker,
    string Employer,
    bool Example,
    IReadOnlyList<SalarySegment> Segments);

/// <summary>
/// All amounts here are non-nullable, so every result field always carries a value.
/// </summary>
public sealed record SalaryIsr(
    decimal Base,
    decimal Lower,
    decimal Fixed,
    decimal Rate,
    decimal Excess,
    decimal Marginal,
    decimal Gross,
    decimal MonthlySubsidy,
    decimal MaximumSubsidy,
    decimal IncomeLimit,
    decimal AppliedSubsidy,
    decimal Withheld,
    bool MinimumException);
