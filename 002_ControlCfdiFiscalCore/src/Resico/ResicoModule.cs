/*
 * Holds the data for the RESICO module: a context that pairs a taxpayer profile with a flavor, a
 * mutable working session of captured amounts, per-source decisions, review flags and history, and
 * immutable result records. ResicoModuleContext.Validate checks the profile, whether the flavor
 * matches the taxpayer kind, and the fiscal year. Each capture resolves one considered amount from
 * its manual, XML and adjustment values. A result's payment in pesos comes only from the reviewed
 * payable.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core.Resico;

public sealed record ResicoModuleContext(TaxpayerProfile Profile, ResicoFlavor Flavor)
{
    /// <summary>
    /// Any flavor other than PersonaFisica maps to the PM key.
    /// </summary>
    public string ModuleKey => Flavor == ResicoFlavor.PersonaFisica ? "RESICO-PF" : "RESICO-PM";
    public void Validate()
    {
        // A non-null string from Profile.Validate means the profile is invalid, and that string
        // becomes the exception message. If the profile is valid but the flavor is undefined, the
        // generic message is used instead. The null check comes before any access to Profile.Kind
        // below.
        if (!Enum.IsDefined(Flavor) || Profile is null || Profile.Validate() is not null)
            throw new ArgumentException(Profile?.Validate() ?? "Contexto RESICO inválido.");
        var expected = Flavor == ResicoFlavor.PersonaFisica ? TaxpayerKind.PersonaFisica : TaxpayerKind.PersonaMoral;
        if (Profile.Kind != expected)
            throw new ArgumentException("El RFC/tipo no coincide con el módulo RESICO seleccionado.");
        // Only fiscal years 2025 and 2026 pass; any other year is rejected.
        if (Profile.Year is not (2025 or 2026))
            throw new ArgumentException("RESICO ordinario2025/2026; otro ejercicio requiere reglas propias.");
    }
}

public sealed class ResicoCapture
{
    public string Code { get; set; } = "";
    public string Concept { get; set; } = "";
    public decimal? XmlValue { get; set; }
    public decimal? ManualValue { get; set; }
    public decimal? Adjustment { get; set; }
    public bool Reviewed { get; set; }
    public string Reason { get; set; } = "";
    public string Source { get; set; } = "";
    public string[] SourceUuids { get; set; } = Array.Empty<string>();
    public string Obligation { get; set; } = "";
    /// <summary>
    /// A manual value replaces the XML value, and the adjustment is added to whichever is used. For
    /// example, XmlValue 100 with no manual value and Adjustment -5 gives 95. If neither value is
    /// set, the result is null even when an adjustment exists.
    /// </summary>
    public decimal? Considered => (ManualValue ?? XmlValue) is { } value ? value + (Adjustment ?? 0m) : null;
}

public sealed class ResicoSourceDecision
{
    public string Uuid { get; set; } = "";
    /// <summary>
    /// Nullable so that a source can stay undecided rather than being forced to included or
    /// excluded.
    /// </summary>
    public bool? Include { get; set; }
    public DateTime? PuePaymentDate { get; set; }
    public bool? FullPuePayment { get; set; }
    public decimal? PueExchangeRate { get; set; }
    public string Vigence { get; set; } = "Desconocida";
    public string PuePaymentPeriod { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool Reviewed { get; set; }
}

public sealed class ResicoWorkingSession
{
    public Dossier? Dossier { get; set; }
    public ResicoFlavor Flavor { get; set; }
    public int FormatVersion { get; set; } = 1;
    public string RuleVersion { get; set; } = "";
    public bool ProfileConfirmed { get; set; }
    public bool CoverageReviewed { get; set; }
    public bool CreditabilityReviewed { get; set; }
    public bool BorderStimulusReviewed { get; set; }
    /// <summary>
    /// All collections start empty, not null, so a new session can be filled without null checks.
    /// </summary>
    public List<ResicoCapture> Captures { get; set; } = new();
    public List<ResicoSourceDecision> SourceDecisions { get; set; } = new();
    public string Responsible { get; set; } = "";
    public string ReviewEvidence { get; set; } = "";
    public List<string> History { get; set; } = new();
    public List<ResicoMovementDecision> Movements { get; set; } = new();
    public List<ResicoNoteDecision> Notes { get; set; } = new();
    public List<ResicoInvestmentAllocation> Investments { get; set; } = new();
    public List<ResicoQuestion> Questions { get; set; } = new();
    public List<ResicoObligationChoice> Obligations { get; set; } = new();
    public string RegimeFromPeriod { get; set; } = "";
    public string RegimeToPeriod { get; set; } = "";
    public string RevisionSnapshot { get; set; } = "";
    public Dictionary<string, string> RevisionEntries { get; set; } = new();
}

public sealed record ResicoObligationResult(
    string Code,
    string Name,
    decimal? Calculated,
    decimal? PreliminaryPayable,
    decimal? ReviewedPayable,
    decimal? CreditBalance,
    string State,
    IReadOnlyList<string> Pending,
    IReadOnlyList<string> SourceUuids)
{
    public string Formula { get; init; } = "";
    /// <summary>
    /// Derived only from ReviewedPayable; preliminary or calculated amounts never produce a
    /// payment.
    /// </summary>
    public decimal? PaymentPesos => ReviewedPayable is { } value ? ResicoRules.PayPesos(value) : null;
}

public sealed record ResicoResult(
    ResicoModuleContext Context,
    string RuleVersion,
    IReadOnlyList<ResicoObligationResult> Obligations,
    decimal? TotalReviewedPayable)
{
    /// <summary>
    /// Fixed at false, so no result reports itself ready for declaration.
    /// </summary>
    public bool ReadyForDeclaration => false;
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
