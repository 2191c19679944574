/*
 * Holds the saved monthly and yearly capture state that the preload workflow reads and updates. A
 * Pre601YearCapture keeps annual fields, income adjustments with their voids, and a history of
 * capture events. It also keys one Pre601PeriodCapture per month, 1 to 12, which carries field
 * values, no-apply flags, review flags, fingerprints and the ISR, VAT and payroll mode choices.
 * Callers get a month through Period, which creates the entry on first use.
 */
namespace ControlCfdiFiscal.Core;

public sealed record Pre601IncomeAdjustment(Guid Id, int Month, decimal Amount, string Reason, string Support, DateTimeOffset RecordedUtc, string Actor);
public sealed record Pre601AdjustmentVoid(Guid Id, string Reason, DateTimeOffset RecordedUtc);
public sealed record Pre601CaptureEvent(string Period, string Field, string Value, string Origin, string Support, DateTimeOffset RecordedUtc);
public sealed record Pre601ConceptEdit(string Value, bool NoApply);

public sealed class Pre601PeriodCapture
{
    public int Month { get; set; }
    public Dictionary<string, string> Fields { get; set; } = [];
    public HashSet<string> NoApply { get; set; } = [];
    public bool IncomeConfirmed { get; set; }
    public decimal? ConfirmedXmlIncome { get; set; }
    public string IncomeFingerprint { get; set; } = "";
    public string VatFingerprint { get; set; } = "";
    public string XmlLoadMode { get; set; } = "month";
    public bool IsrReviewed { get; set; }
    public bool? IsrXmlMode { get; set; }
    public string IsrModeOrigin { get; set; } = "";
    public HashSet<string> IsrDefaultFields { get; set; } = [];
    public bool VatReviewed { get; set; }
    /// <summary>
    /// Null means no VAT mode has been chosen yet. Precarga601VatMode.Initialize sets it only while
    /// it is null, and Select overwrites it.
    /// </summary>
    public bool? VatXmlMode { get; set; }
    public string VatModeOrigin { get; set; } = "";
    /// <summary>
    /// Keys that Initialize filled with "0" by default rather than taking them from user capture.
    /// </summary>
    public HashSet<string> VatDefaultFields { get; set; } = [];
    public bool PayrollReviewed { get; set; }
    public bool NoPayroll { get; set; }
    public string PayrollFingerprint { get; set; } = "";
    public bool PayrollXmlMode { get; set; } = true;
    public PayrollPresencePeriod PayrollPresence { get; set; }
    public bool PriorIncomeNoApply { get; set; }
    public string PriorIncomeSource { get; set; } = "";
    public string PriorIncomeText { get; set; } = "";
    public decimal? ConfirmedAccumulatedIncome { get; set; }
    public string PriorSourceFingerprint { get; set; } = "";
    public string ConfirmedGuidedFingerprint { get; set; } = "";
    public Dictionary<string, Pre601ConceptEdit> ConceptEdits { get; set; } = [];
}

public sealed class Pre601YearCapture
{
    public int Year { get; set; }
    public int FormatVersion { get; set; } = 1;
    public string Rfc { get; set; } = "";
    public Dictionary<string, string> AnnualFields { get; set; } = [];
    public Dictionary<int, Pre601PeriodCapture> Periods { get; set; } = [];
    public List<Pre601IncomeAdjustment> IncomeAdjustments { get; set; } = [];
    public List<Pre601AdjustmentVoid> AdjustmentVoids { get; set; } = [];
    public List<Pre601CaptureEvent> History { get; set; } = [];
    /// <summary>
    /// System.Text.Json skips this property when writing or reading, so it stays "" after
    /// deserialization unless it is set separately. Initialize treats a non-empty value as evidence
    /// of earlier capture.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string LoadedFileSha256 { get; set; } = "";
    /// <summary>
    /// Returns the stored instance, so changes made through it persist in Periods. For example,
    /// Period(13) or Period(0) throws before anything is created.
    /// </summary>
    public Pre601PeriodCapture Period(int month)
    {
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        // The assignment both stores the new period and returns it, so later calls for the same
        // month get that same object.
        return Periods.TryGetValue(month, out var p) ? p : Periods[month] = new Pre601PeriodCapture { Month = month };
    }
}
