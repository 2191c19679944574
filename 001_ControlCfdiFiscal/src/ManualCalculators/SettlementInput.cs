/*
 * Holds the inputs for a manual settlement calculation as an immutable record. Properties are set
 * only at initialization, so a changed copy is made with a with-expression, and equality compares
 * every value. Several inputs carry defaults, and the nullable amounts let a caller leave a figure
 * unset instead of zero.
 */
namespace ControlCfdiFiscal.ManualCalculators;

public sealed record SettlementInput
{
    public DateOnly PaymentDate { get; init; } = new(2026, 02, 28);
    public DateOnly Entry { get; init; }
    public DateOnly Exit { get; init; }
    /// <summary>
    /// Cause, Contract, Article50 and SpecialIsrMode are plain strings with default text, so this
    /// record accepts any value, including empty.
    /// </summary>
    public string Cause { get; init; } = "Renuncia";
    public string Contract { get; init; } = "Indeterminado";
    public bool Permanent { get; init; } = true;
    public string Article50 { get; init; } = "No incluido";
    /// <summary>
    /// Daily, Integrated and LastMonthly stay null when not given, unlike Uma and Minimum, which
    /// start with fixed values.
    /// </summary>
    public decimal? Daily { get; init; }
    public decimal? Integrated { get; init; }
    public decimal? LastMonthly { get; init; }
    public decimal? Uma { get; init; } = 117.31m;
    public decimal? Minimum { get; init; } = 315.04m;
    public decimal AguinaldoDays { get; init; } = 15m;
    public decimal VacationPercent { get; init; } = 25m;
    public decimal SalaryDaysDue { get; init; }
    public decimal VacationBalance { get; init; }
    public decimal VacationTakenCurrentCycle { get; init; }
    public decimal AguinaldoPaid { get; init; }
    public decimal Ptu { get; init; }
    public decimal OtherPayment { get; init; }
    public decimal OtherDeduction { get; init; }
    public decimal UsedVacationExempt { get; init; }
    public decimal UsedAguinaldoExempt { get; init; }
    public decimal UsedPtuExempt { get; init; }
    public decimal? AgreedArticle50 { get; init; }
    public bool IncludeBackpay { get; init; }
    public decimal? BackpayBase { get; init; }
    /// <summary>
    /// Entry, Exit and Dismissal fall back to the default DateOnly when not set, and no order among
    /// them is checked here.
    /// </summary>
    public DateOnly Dismissal { get; init; }
    public bool OtherPayments { get; init; }
    public decimal PriorTaxable { get; init; }
    public decimal PriorIsr { get; init; }
    public decimal PriorSubsidy { get; init; }
    public decimal SubsidyDays { get; init; } = 30.4m;
    public decimal? BackpayPaid { get; init; }
    public decimal? InterestPaid { get; init; }
    public string SpecialIsrMode { get; init; } = "Estimar";
    public decimal? ManualSpecialIsr { get; init; }
}
