/*
 * Immutable records that carry manual tax calculation data: choices, input values and labelled
 * rows feed a ManualTax per tax, and ManualResult pairs the ISR and VAT outcomes with their
 * context and sources.
 */
namespace ControlCfdiFiscal.ManualCalculators;

public sealed record ManualChoice(string Key, string Label, string[] Options);
public sealed record ManualRow(string Label, decimal? Value, string Note = "");
public sealed record ManualInput(string Key, string Label, string Tax, string Text, decimal? Value, string Origin);

public sealed record ManualTax(decimal? Payable, decimal? MonthCredit, decimal? PriorRemaining, IReadOnlyList<ManualRow> Rows, IReadOnlyList<string> Pending);
public sealed record ManualResult(ManualContext Context, string Name, string IsrPeriod, DateTimeOffset Generated, bool Example, ManualTax Isr, ManualTax Vat, IReadOnlyList<ManualInput> Inputs, IReadOnlyList<string> Choices, IReadOnlyList<string> Notes, string Source)
{
    /// <summary>
    /// Defaults to the context's year and month with the month padded to two digits, but an
    /// initializer can replace it.
    /// </summary>
    public string VatPeriod { get; init; } = $"{Context.Year}-{Context.Month:00}";
    /// <summary>
    /// Total is null unless both payables are known, so 100 and 16 give 116 while a missing VAT
    /// payable gives no total.
    /// </summary>
    public decimal? Total => Isr.Payable is null || Vat.Payable is null ? null : Isr.Payable.Value + Vat.Payable.Value;
}
