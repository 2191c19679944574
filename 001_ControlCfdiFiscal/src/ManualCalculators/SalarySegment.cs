/*
 * Immutable record for one year and month of salary inputs, with nullable amounts.
 */
using System.Text.Json;

namespace ControlCfdiFiscal.ManualCalculators;

public sealed record SalarySegment(int Year, int Month, decimal? Days, decimal? Incapacity, decimal? UnpaidAbsence, decimal? AbsencesAlreadyApplied, decimal? Uma, decimal? Minimum);
