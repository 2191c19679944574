/*
 * Data shapes: two immutable records hold payment and payroll rows, and a mutable container
 * gathers them along with taxes, exclusions and issue rows.
 */
namespace ControlCfdiFiscal.Core;

public sealed record Pm601Payment(string? Uuid, int Number, DateTime Date, string? InvoiceUuid, string Direction,
    string? PaymentCurrency, decimal? ExchangeRate, string? InvoiceCurrency, decimal? Equivalence, string? Installment,
    decimal? Previous, decimal? Paid, decimal? Remaining, decimal? PaidMxn, string Status);

public sealed record Pm601Payroll(string? Uuid, string? WorkerRfc, string? WorkerName, string? Number, DateTime? Date, decimal? Taxable, decimal? Exempt, decimal? WithheldIsr);

public sealed class Pm601Paper
{
    public Dossier? Dossier { get; init; }
    /// <summary>
    /// Defaults to a freshly built inputs value, so it is not null when no initializer sets it.
    /// </summary>
    public Pm601Inputs Inputs { get; init; } = new(null, null, null, null, null, "");
    /// <summary>
    /// Lookups ignore letter case, so entries that differ only in casing count as one.
    /// </summary>
    public HashSet<string> Excluded { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Pm601Tax> Taxes { get; } = [];
    public List<Pm601Payment> Payments { get; } = [];
    public List<Pm601Payroll> Payroll { get; } = [];
    public List<object[]> Issues { get; } = [];
}
