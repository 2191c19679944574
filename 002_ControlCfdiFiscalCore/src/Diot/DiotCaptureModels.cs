/*
 * Models the DIOT data captured for one RFC and year: sources built from CFDI data (optionally
 * with the original CFDI's amounts), a per-source decision, manual operations, and per-month
 * confirmations. DiotYearCapture holds one DiotPeriodCapture per month, created on first access
 * through Period. Each period keys its DiotDecision objects by string and keeps manual operations
 * in a list. When UpdatePpdEvidence sees changed payment evidence, it clears the decision's review
 * and confirmation state.
 */
namespace ControlCfdiFiscal.Core.Diot;

/// <summary>
/// Immutable positional record. Amounts, rate and paid date are nullable, so a source can lack any
/// of them. OriginalCfdi is init-only and takes part in the record's value equality.
/// </summary>
public sealed record DiotSource(
    string Key,
    string SourceUuid,
    string InvoiceUuid,
    string SourceHash,
    string SupplierRfc,
    string SupplierName,
    DateTime? PaidDate,
    string Origin,
    string Currency,
    decimal? BaseMxn,
    decimal? VatMxn,
    decimal? WithheldVatMxn,
    decimal? Rate,
    string Factor,
    string TaxObject,
    string State)
{
    public DiotOriginalCfdi? OriginalCfdi { get; init; }
}

/// <summary>
/// Subtotal and Total are required, while TransferredVat may be absent.
/// </summary>
public sealed record DiotOriginalCfdi(
    string Uuid,
    string Currency,
    decimal Subtotal,
    decimal? TransferredVat,
    decimal Total,
    string Descriptions);

/// <summary>
/// Mutable, persisted per-source decision. SourceHash stores the hash the decision was last based
/// on, so a later call can detect that the source changed.
/// </summary>
public sealed class DiotDecision
{
    public string SourceKey { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public string ThirdParty { get; set; } = "04";
    public string Operation { get; set; } = "";
    public string Country { get; set; } = "";
    public string ForeignTaxId { get; set; } = "";
    public string ForeignName { get; set; } = "";
    public string ForeignJurisdiction { get; set; } = "";
    public string VatUse { get; set; } = "";
    public string PaymentReference { get; set; } = "";
    public int BaseField { get; set; }
    public decimal? CreditVat { get; set; }
    public bool PaymentConfirmed { get; set; }
    public bool? FiscalEffectsConfirmed { get; set; }
    public bool? NoPaymentInPeriod { get; set; }
    public DateTime? ManualPaidDate { get; set; }
    public decimal? ManualBaseMxn { get; set; }
    public decimal? ManualVatMxn { get; set; }
    public string GlobalSupplierKey { get; set; } = "";
    public decimal? GlobalPaidGrossMxn { get; set; }
    public bool GlobalReceiptReviewed { get; set; }
    public bool GlobalFuelExclusionReviewed { get; set; }
    public bool GlobalBenefitExclusionReviewed { get; set; }
    public bool Reviewed { get; set; }

    /// <summary>
    /// Stores the payment evidence and resets dependent confirmations only when the normalized
    /// evidence differs. On a fresh decision NoPaymentInPeriod is null, so the first call always
    /// counts as a change.
    /// </summary>
    public void UpdatePpdEvidence(
        string sourceHash,
        bool noPayment,
        DateTime? paidDate,
        decimal? baseMxn,
        decimal? vatMxn,
        string paymentReference)
    {
        // With noPayment false, paymentReference must be non-null because Trim is called on it. A
        // reference differing only in surrounding spaces is not a change.
        var reference = noPayment ? "" : paymentReference.Trim();
        // Compares against the same normalized values written below. For example, repeating a
        // no-payment call with baseMxn 100 compares null to null and triggers no reset.
        var evidenceChanged =
            SourceHash != sourceHash ||
            NoPaymentInPeriod != noPayment ||
            ManualPaidDate != (noPayment ? null : paidDate) ||
            ManualBaseMxn != (noPayment ? null : baseMxn) ||
            ManualVatMxn != (noPayment ? null : vatMxn) ||
            PaymentReference != reference;
        // Only review, confirmation, credit VAT and global-receipt fields are cleared. Operation,
        // ThirdParty, VatUse and BaseField are kept.
        if (evidenceChanged)
        {
            Reviewed = false;
            PaymentConfirmed = false;
            FiscalEffectsConfirmed = null;
            CreditVat = null;
            GlobalPaidGrossMxn = null;
            GlobalReceiptReviewed = false;
            GlobalFuelExclusionReviewed = false;
            GlobalBenefitExclusionReviewed = false;
        }

        // Assignment happens whether or not anything changed, so an identical call leaves the
        // state as it was.
        SourceHash = sourceHash;
        NoPaymentInPeriod = noPayment;
        ManualPaidDate = noPayment ? null : paidDate;
        ManualBaseMxn = noPayment ? null : baseMxn;
        ManualVatMxn = noPayment ? null : vatMxn;
        PaymentReference = reference;
    }
}

/// <summary>
/// Each new instance gets a fresh Id. A deserializer's setter replaces it with the stored value.
/// </summary>
public sealed class DiotManualOperation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ThirdParty { get; set; } = "05";
    public string Operation { get; set; } = "";
    public string SupplierRfc { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string ForeignTaxId { get; set; } = "";
    public string Country { get; set; } = "";
    public string ForeignJurisdiction { get; set; } = "";
    public DateTime? PaidDate { get; set; }
    public string DocumentReference { get; set; } = "";
    public string PaymentReference { get; set; } = "";
    public string CustomsEntry { get; set; } = "";
    public string Currency { get; set; } = "MXN";
    public decimal? ExchangeRate { get; set; }
    public decimal? BaseOriginal { get; set; }
    public decimal? VatOriginal { get; set; }
    public decimal? VatRate { get; set; }
    public decimal? CustomsBaseMxn { get; set; }
    public decimal? CustomsVatMxn { get; set; }
    public int BaseField { get; set; }
    public decimal? CreditVat { get; set; }
    public string VatUse { get; set; } = "";
    public string Support { get; set; } = "";
    public bool PaymentConfirmed { get; set; }
    public bool? FiscalEffectsConfirmed { get; set; }
    public bool Reviewed { get; set; }
    public string GlobalSupplierKey { get; set; } = "";
    public decimal? GlobalPaidGrossMxn { get; set; }
    public bool GlobalReceiptReviewed { get; set; }
    public bool GlobalFuelExclusionReviewed { get; set; }
    public bool GlobalBenefitExclusionReviewed { get; set; }
}

public sealed class DiotPeriodCapture
{
    public int Month { get; set; }
    public string Obligation { get; set; } = "Falta confirmar";
    public string ObligationBasis { get; set; } = "";
    public string CoverageFingerprint { get; set; } = "";
    public bool CoverageConfirmed { get; set; }
    public string TotalPaymentsReference { get; set; } = "";
    public decimal? TotalPaymentsMxnReviewed { get; set; }
    public Dictionary<string, DiotDecision> Decisions { get; set; } = new();
    public List<DiotManualOperation> ManualOperations { get; set; } = [];
    /// <summary>
    /// Maps string keys to reviewed integer values for the period.
    /// </summary>
    public Dictionary<string, long> IntegerFieldsReviewed { get; set; } = new();
}

public sealed class DiotYearCapture
{
    public int FormatVersion { get; set; } = 1;
    public string Rfc { get; set; } = "";
    public int Year { get; set; }
    public Dictionary<int, DiotPeriodCapture> Periods { get; set; } = [];

    /// <summary>
    /// Rejects months outside 1–12 and creates a missing month on demand. For example, Period(3) on
    /// an empty capture adds an entry with Month 3, so even a read-only lookup grows Periods.
    /// </summary>
    public DiotPeriodCapture Period(int month)
    {
        if (month is < 1 or > 12)
            throw new ArgumentException("Mes DIOT inválido.");
        if (!Periods.TryGetValue(month, out var capture))
            Periods[month] = capture = new DiotPeriodCapture { Month = month };
        return capture;
    }

    /// <summary>
    /// Excluded from JSON, so after deserialization it stays empty until code assigns it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string LoadedFileSha256 { get; set; } = "";
}
