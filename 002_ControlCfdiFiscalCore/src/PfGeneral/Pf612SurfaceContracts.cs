/*
 * Defines the data for a PF612 calculation: a context that validates the taxpayer profile, a
 * working session holding per-concept captures, per-CFDI source decisions and review flags, and
 * result records for each obligation and for the whole run. Context.Validate throws
 * ArgumentException on the first failed check. Captures resolve their considered amount from
 * manual and XML values plus an adjustment. Obligation results derive a peso payment only from the
 * reviewed payable.
 */
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Core.PfGeneral;
#pragma warning disable CS1591 // Mantiene compatibilidad de firmas públicas sin recargar la superficie con documentación redundante.

public sealed record Pf612ModuleContext(TaxpayerProfile Profile, Pf612Flavor Flavor)
{
    public string ModuleKey => "PF612";
    public void Validate()
    {
        // Profile.Validate returns null when valid and an error message otherwise. That message
        // becomes the exception text. When the profile is null or only the flavor is undefined,
        // the generic message is used instead.
        if (!Enum.IsDefined(Flavor) || Profile is null || Profile.Validate() is not null)
            throw new ArgumentException(Profile?.Validate() ?? "Contexto PF612 inválido.");
        if (Flavor != Pf612Flavor.PersonaFisica) throw new ArgumentException("Módulo612 solo persona física.");
        if (Profile.Kind != TaxpayerKind.PersonaFisica) throw new ArgumentException("El RFC/tipo no coincide con el módulo PF612 seleccionado.");
        // Only fiscal years 2025 and 2026 pass; any other year is rejected.
        if (Profile.Year is not (2025 or 2026)) throw new ArgumentException("PF612 ordinario2025/2026; otro ejercicio requiere reglas propias.");
    }
}

public sealed class Pf612Capture
{
    public string Code { get; set; } = "";
    public string Concept { get; set; } = "";
    public decimal? XmlValue { get; set; }
    public decimal? ManualValue { get; set; }
    public decimal? Adjustment { get; set; }
    public string Reason { get; set; } = "";
    public string Source { get; set; } = "";
    public string[] SourceUuids { get; set; } = Array.Empty<string>();
    public bool Reviewed { get; set; }
    public string Obligation { get; set; } = "";
    /// <summary>
    /// A manual value takes precedence over the XML value, and a missing adjustment counts as zero.
    /// For example, manual 100, XML 80 and adjustment -5 give 95. With neither manual nor XML
    /// value, the result is null even if an adjustment is set.
    /// </summary>
    public decimal? Considered => (ManualValue ?? XmlValue) is { } value ? value + Adjustment.GetValueOrDefault() : null;
}

public sealed class Pf612SourceDecision
{
    public string Uuid { get; set; } = "";
    public string Vigence { get; set; } = "Desconocida";
    public bool? Include { get; set; }
    public DateTime? PuePaymentDate { get; set; }
    public decimal? PueExchangeRate { get; set; }
    public bool? FullPuePayment { get; set; }
    public string PuePaymentPeriod { get; set; } = "";
    public string Reason { get; set; } = "";
    public bool Reviewed { get; set; }
}

public sealed class Pf612WorkingSession
{
    public int FormatVersion { get; set; } = 1;
    public Dossier? Dossier { get; set; }
    public Pf612Flavor Flavor { get; set; }
    public bool ProfileConfirmed { get; set; }
    public string RuleVersion { get; set; } = "";
    public List<Pf612Capture> Captures { get; set; } = new();
    public List<Pf612SourceDecision> SourceDecisions { get; set; } = new();
    public string Responsible { get; set; } = "";
    public bool CoverageReviewed { get; set; }
    public bool CreditabilityReviewed { get; set; }
    public bool BorderStimulusReviewed { get; set; }
    public string ReviewEvidence { get; set; } = "";
    public List<string> History { get; set; } = new();
    public List<Pf612MovementDecision> Movements { get; set; } = new();
    public List<Pf612NoteDecision> Notes { get; set; } = new();
    public List<Pf612InvestmentAllocation> Investments { get; set; } = new();
    public List<Pf612Question> Questions { get; set; } = new();
    public List<Pf612ObligationChoice> Obligations { get; set; } = new();
    public string RegimeFromPeriod { get; set; } = "";
    public string RegimeToPeriod { get; set; } = "";
    public string RevisionSnapshot { get; set; } = "";
    public Dictionary<string, string> RevisionEntries { get; set; } = new();
}

public sealed record Pf612ObligationResult(string Code,string Name,decimal? Calculated,decimal? PreliminaryPayable,decimal? ReviewedPayable,decimal? CreditBalance,string State,IReadOnlyList<string> Pending,IReadOnlyList<string> SourceUuids)
{
    public string Formula { get; init; } = "";
    /// <summary>
    /// Only ReviewedPayable feeds the payment, so a result with just calculated or preliminary
    /// amounts has no payment. Rounding to pesos is delegated to Pf612Rules.PayPesos.
    /// </summary>
    public decimal? PaymentPesos => ReviewedPayable is { } v ? Pf612Rules.PayPesos(v) : null;
}

public sealed record Pf612Result(Pf612ModuleContext Context,string RuleVersion,IReadOnlyList<Pf612ObligationResult> Obligations,decimal? TotalReviewedPayable)
{
    public Pf612Arithmetic Arithmetic { get; init; } = null!;
    /// <summary>
    /// This is fixed at false whatever the obligations, arithmetic or warnings contain.
    /// </summary>
    public bool ReadyForDeclaration => false;
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
#pragma warning restore CS1591
