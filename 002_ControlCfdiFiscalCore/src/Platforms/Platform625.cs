/*
 * Holds the captured data for preparing a platform-income taxpayer file and the shape of its
 * computed results. Platform625Context checks that a taxpayer profile is valid, is for a physical
 * person and is for 2025 or 2026. The mutable classes hold the profile answers, operators,
 * collections, expenses, retention certificates and composition claims, all gathered in
 * Platform625Preparation. PlatformWorkingSession extends that preparation with working state, and
 * its runtime type alone decides whether the preparation reports itself ready for calculation.
 * PlatformObligationResult carries one obligation's amounts, pending items and source ids, and
 * derives a peso payment and a state label from them.
 */
using System;
using System.Collections.Generic;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Platforms;

/// <summary>
/// Wraps a taxpayer profile so the checks in Validate can be run before platform preparation
/// starts.
/// </summary>
public sealed record Platform625Context(TaxpayerProfile Profile)
{
    /// <summary>
    /// Expression-bodied, so each read returns the same fixed key rather than a stored value.
    /// </summary>
    public string ModuleKey => "PF-PLATFORMS-625";

    /// <summary>
    /// Throws ArgumentException on the first failed check and returns normally otherwise. A null
    /// result from Profile.Validate counts as valid, and any non-null string is used as the error
    /// message. The kind and year check runs only after the profile itself passes, so a profile for
    /// 2024 that is otherwise valid fails with the second message.
    /// </summary>
    public void Validate()
    {
        if (Profile == null || Profile.Validate() != null)
        {
            // Profile.Validate runs again here to build the message, and when Profile is null the
            // conditional access yields null and the fixed message is used.
            throw new ArgumentException(Profile?.Validate() ?? "Perfil requerido.");
        }

        // The pattern accepts exactly the years 2025 and 2026, and both the kind and the year must
        // match.
        if (Profile.Kind != TaxpayerKind.PersonaFisica || Profile.Year is not (2025 or 2026))
        {
            throw new ArgumentException("Preparación plataformas625: PF2025/2026 explícita.");
        }
    }
}

/// <summary>
/// Nullable booleans and numbers keep an unanswered question (null) apart from an explicit false or
/// zero. Strings default to empty rather than null, but Taxpayer has no default and stays null
/// until assigned.
/// </summary>
public sealed class Platform625Profile
{
    public TaxpayerProfile Taxpayer { get; set; }
    public string RegimeFromPeriod { get; set; } = "";
    public string RegimeToPeriod { get; set; } = "";
    public bool? ResidenceReviewed { get; set; }
    public bool? IndependentActivityReviewed { get; set; }
    public bool? HasGeneral612Activities { get; set; }
    public bool? HasRental606Activities { get; set; }
    public string IncomeReferenceEvidence { get; set; } = "";
    public bool? HasSalaryInterestIncome { get; set; }
    /// <summary>
    /// Null means the amount was not captured, which is different from a captured zero.
    /// </summary>
    public decimal? PreviousPlatformIncome { get; set; }
    public decimal? PreviousSalaryInterestIncome { get; set; }
    public decimal? StartIncomeEstimate { get; set; }
    public decimal? InitialIncome { get; set; }
    public int? InitialPeriodDays { get; set; }
    /// <summary>
    /// Not nullable, so until it is set it holds the enum's default member.
    /// </summary>
    public PlatformIsrOption IsrOption { get; set; }
    public string IsrOptionFromPeriod { get; set; } = "";
    public PlatformVatOption VatOption { get; set; }
    public string VatOptionFromPeriod { get; set; } = "";
    public bool? IsrOptionContinuityReviewed { get; set; }
    public bool? VatOptionContinuityReviewed { get; set; }
    public string IsrOptionEvidence { get; set; } = "";
    public string VatOptionEvidence { get; set; } = "";
    public bool? NoSpecialCases { get; set; }
    public bool? EligibilityIsrReviewed { get; set; }
    public bool? EligibilityVatReviewed { get; set; }
    public bool? CombinedLimitConflictReviewed { get; set; }
    public bool? NoHistoricalOptionLoss { get; set; }
    public bool? ValidDefinitiveIsrAtYearStart { get; set; }
    public bool? ValidDefinitiveVatAtYearStart { get; set; }
    public bool? CurrentYearRequirementLossReviewed { get; set; }
    public DateTime? FirstCollectionDate { get; set; }
    public DateTime? IsrNoticeDate { get; set; }
    public DateTime? VatNoticeDate { get; set; }
    public int? FirstOtherIsrMonth { get; set; }
    public bool? OtherVatActivityCurrent { get; set; }
    public bool? HistoryYtdReviewed { get; set; }
    public bool? DeductionsYtdReviewed { get; set; }
    public bool? EconomicCoverageReviewed { get; set; }
    public bool? ZeroPlatformIncomeMonthReviewed { get; set; }
    public bool? VatCreditabilityReviewed { get; set; }
    public string Responsible { get; set; } = "";
    public string RequirementLossEvidence { get; set; } = "";
    public string Evidence { get; set; } = "";
    public bool Reviewed { get; set; }
}

/// <summary>
/// The string fields start empty, and the nullable flags start null, meaning not yet answered.
/// </summary>
public sealed class PlatformOperator
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Rfc { get; set; } = "";
    public bool? TaxpayerRfcCommunicated { get; set; }
    public string AccountCountry { get; set; } = "";
    public bool? ForeignDepositAccount { get; set; }
    public string Evidence { get; set; } = "";
    public bool Reviewed { get; set; }
}

/// <summary>
/// A collection starts with Origin "Manual" and Regime "625" until import or capture code
/// overwrites them. The other strings start empty.
/// </summary>
public sealed class PlatformCollection
{
    public bool? Include { get; set; }
    public string CashEventKey { get; set; } = "";
    public string PrimaryCashEventKey { get; set; } = "";
    /// <summary>
    /// A plain bool, so it is false unless it is set, unlike the nullable review flags around it.
    /// </summary>
    public bool EvidenceOnly { get; set; }
    public string Origin { get; set; } = "Manual";
    public string SourcePeriod { get; set; } = "";
    public string Regime { get; set; } = "625";
    public bool IsAdditional { get; set; }
    public bool? AdditionalIsrReviewed { get; set; }
    public bool? VatClassificationReviewed { get; set; }
    public bool? SourceReviewed { get; set; }
    /// <summary>
    /// Not nullable, so an unset activity reads as the enum's default member.
    /// </summary>
    public PlatformActivity Activity { get; set; }
    public decimal? GrossAdjustment { get; set; }
    public decimal? GrossManualOverride { get; set; }
    public CollectionChannel Channel { get; set; }
    public DateTime? CollectionDate { get; set; }
    public string ServiceType { get; set; } = "";
    public string ServicePaymentCode { get; set; } = "";
    public string SourceStatus { get; set; } = "";
    public string SourceUuid { get; set; } = "";
    public string AdjustmentReason { get; set; } = "";
    public string OperatorKey { get; set; } = "";
    public string TransactionReference { get; set; } = "";
    public string SettlementReference { get; set; } = "";
    public string ConfirmedPeriod { get; set; } = "";
    public decimal? ExchangeRate { get; set; }
    public string Currency { get; set; } = "";
    /// <summary>
    /// Each amount is nullable, so a blank field stays distinct from a zero amount.
    /// </summary>
    public decimal? GrossConsiderationWithoutVat { get; set; }
    public decimal? VatBase16 { get; set; }
    public decimal? VatBase0 { get; set; }
    public decimal? VatExemptBasis { get; set; }
    public decimal? VatNonObjectBasis { get; set; }
    public decimal? OutputVat { get; set; }
    public decimal? ActualSufferedIsr { get; set; }
    public decimal? ActualSufferedVat { get; set; }
    public decimal? FeeWithoutVat { get; set; }
    public decimal? FeeVat { get; set; }
    public decimal? RefundWithoutVat { get; set; }
    public decimal? RefundVat { get; set; }
    public bool? RefundPreviouslyRecognized { get; set; }
    public bool? RefundNotAlreadyNetted { get; set; }
    public decimal? ReceivedDeposit { get; set; }
    public string InvoiceUuid { get; set; } = "";
    public string RepUuid { get; set; } = "";
    public string RepPaymentKey { get; set; } = "";
    public string Installment { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string RetentionCertificateReference { get; set; } = "";
    public string RetentionCertificateSha256 { get; set; } = "";
    public string FeeDocumentUuid { get; set; } = "";
    public string RefundDocumentUuid { get; set; } = "";
    public bool? CashReviewed { get; set; }
    public bool? RetentionsReviewed { get; set; }
    public bool? GrossToNetReviewed { get; set; }
    public string Responsible { get; set; } = "";
    public string Evidence { get; set; } = "";
}

/// <summary>
/// The nullable amounts and flags start null, and the strings start empty.
/// </summary>
public sealed class PlatformExpense
{
    public string Key { get; set; } = "";
    public string Period { get; set; } = "";
    public string InvoiceUuid { get; set; } = "";
    public DateTime? PaymentDate { get; set; }
    public decimal? PaidWithoutVat { get; set; }
    public decimal? ReviewedCreditableVat { get; set; }
    public string RelatedCashEventKey { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public bool? IsPlatformFee { get; set; }
    public bool? FeeNotAlreadyDuplicated { get; set; }
    public bool? FiscalTreatmentReviewed { get; set; }
    public string Evidence { get; set; } = "";
}

/// <summary>
/// Amounts and the Reconciled flag are nullable, so null means not yet documented.
/// </summary>
public sealed class PlatformRetentionCertificate
{
    public string Key { get; set; } = "";
    public string OperatorKey { get; set; } = "";
    public string FiscalPeriod { get; set; } = "";
    /// <summary>
    /// Starts as an empty array, so a new certificate never has a null key list.
    /// </summary>
    public string[] CashEventKeys { get; set; } = Array.Empty<string>();
    public string UuidOrFolio { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public decimal? DocumentedGrossIncome { get; set; }
    public decimal? ActualIsr { get; set; }
    public decimal? ActualVat { get; set; }
    public string Currency { get; set; } = "";
    public bool? Reconciled { get; set; }
    public string Evidence { get; set; } = "";
}

/// <summary>
/// Tax and Route are non-nullable enums, so they start as their default members until they are set.
/// </summary>
public sealed class ActivityCompositionClaim
{
    public string CashEventKey { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public string ComponentKey { get; set; } = "";
    public string OwnerObligationKey { get; set; } = "";
    public CompositionTax Tax { get; set; }
    public CompositionRoute Route { get; set; }
    public string Evidence { get; set; } = "";
    public bool Reviewed { get; set; }
}

/// <summary>
/// The lists are created empty, so callers can add to them without a null check.
/// </summary>
public class Platform625Preparation
{
    /// <summary>
    /// New preparations start at format 1.
    /// </summary>
    public int PreparationFormat { get; set; } = 1;
    public Platform625Profile Profile { get; set; } = new();
    public List<PlatformOperator> Operators { get; set; } = new();
    public List<PlatformCollection> Collections { get; set; } = new();
    public List<PlatformExpense> Expenses { get; set; } = new();
    public List<PlatformRetentionCertificate> Certificates { get; set; } = new();
    public List<ActivityCompositionClaim> Composition { get; set; } = new();
    /// <summary>
    /// A type test on the runtime object: true only when this instance is a PlatformWorkingSession,
    /// even when it is held through a Platform625Preparation reference.
    /// </summary>
    public bool ReadyForCalculation => this is PlatformWorkingSession;
    /// <summary>
    /// Hard-coded false for every instance, including working sessions.
    /// </summary>
    public bool ReadyForDeclaration => false;
    public List<string> History { get; set; } = new();
}

/// <summary>
/// Making this a subclass is what turns ReadyForCalculation true. It adds retention, capture,
/// obligation and revision state on top of the preparation data.
/// </summary>
public sealed class PlatformWorkingSession : Platform625Preparation
{
    public string RuleVersion { get; set; } = "";
    public List<PlatformRetentionDocument> RetentionDocuments { get; set; } = new();
    public List<Pf612SourceDecision> RetentionSources { get; set; } = new();
    public List<Pf612Capture> Captures { get; set; } = new();
    public List<Pf612ObligationChoice> Obligations { get; set; } = new();
    /// <summary>
    /// Has no initializer, so it is null until a ledger is assigned.
    /// </summary>
    public Pf612WorkingSession CashLedger { get; set; }
    public List<string> ImportNotices { get; set; } = new();
    public string RevisionHash { get; set; } = "";
    /// <summary>
    /// Starts empty.
    /// </summary>
    public Dictionary<string, string> RevisionEntries { get; set; } = new();
    public bool CoverageMonthReviewed { get; set; }
    public string HistoricalSnapshotJson { get; set; } = "";
    public string Imported612Evidence { get; set; } = "";
}

/// <summary>
/// The payable figures are nullable so that a result can report an amount that was not determined
/// instead of a zero.
/// </summary>
public sealed record PlatformObligationResult(
    string Code,
    string Name,
    string Route,
    decimal? Caused,
    decimal? PreliminaryPayable,
    decimal? ReviewedPayable,
    decimal? SatisfiedByRetention,
    decimal? ExcessInformative,
    IReadOnlyList<string> Pending,
    IReadOnlyList<string> SourceIds)
{
    /// <summary>
    /// Null when there is no reviewed payable, otherwise the value comes from Pf612Rules.PayPesos.
    /// PreliminaryPayable never affects it.
    /// </summary>
    public decimal? PaymentPesos => ReviewedPayable == null
        ? null
        : Pf612Rules.PayPesos(ReviewedPayable.Value);

    /// <summary>
    /// Any pending entry gives "Pendiente", and an empty list gives "Revisable". Pending must be
    /// non-null, or reading State throws.
    /// </summary>
    public string State => Pending.Count > 0 ? "Pendiente" : "Revisable";
}
