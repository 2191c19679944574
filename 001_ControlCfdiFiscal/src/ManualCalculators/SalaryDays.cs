/*
 * Immutable records that hold the inputs and results of a manual calculation: SalaryImss bundles a
 * list of SalaryDays and a list of SalaryQuota rows with the monthly and total amounts for the
 * employer and the worker.
 */
using System.Collections.Generic;

namespace ControlCfdiFiscal.ManualCalculators;

public sealed record SalaryDays(
    int Year,
    int Month,
    decimal Days,
    decimal Incapacity,
    decimal Absence,
    decimal AlreadyApplied,
    decimal AppliedAbsence,
    decimal EmDays,
    decimal OtherDays,
    decimal RetirementDays,
    decimal Uma,
    decimal Minimum,
    decimal AppliedSbc);

/// <summary>
/// The rates are held as text and the amounts as decimals, so nothing in this record works out one
/// from the other.
/// </summary>
public sealed record SalaryQuota(
    string Label,
    string EmployerRate,
    string WorkerRate,
    decimal Employer,
    decimal Worker,
    decimal Absorbed,
    bool Rcv);

public sealed record SalaryImss(
    IReadOnlyList<SalaryDays> Days,
    IReadOnlyList<SalaryQuota> Rows,
    decimal EmployerMonthly,
    decimal WorkerMonthly,
    decimal EmployerRcvHousing,
    decimal WorkerCeav,
    decimal EmployerTotal,
    decimal WorkerTotal,
    decimal AbsorbedWorker);
