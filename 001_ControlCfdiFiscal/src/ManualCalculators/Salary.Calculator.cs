using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>Result of the combined salary / imss-isr manual calculator.</summary>
public sealed record SalaryResult(
    SalaryInput Input,
    SalaryIsr Isr,
    SalaryImss Imss,
    decimal? Perceptions,
    decimal? Deductions,
    decimal? Net,
    IReadOnlyList<string> IsrPending,
    IReadOnlyList<string> ImssPending,
    IReadOnlyList<string> Notes,
    DateTimeOffset Generated);
