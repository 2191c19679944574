/*
 * Mutable state for one PM601 session: the rule version text, the responsible party, review
 * checkboxes, coefficient settings, and lists of fields, document decisions, obligations and
 * history, plus a revision snapshot of string pairs.
 */
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

public sealed class Pm601Session
{
    public const string CurrentRules = "PM601-2026-1 / LISR 01-04-2024 / LIVA 12-11-2021 / SAT PM2022 IVA2024";
    public const string Rules2025 = "PM601-2025-1 / LISR 01-04-2024 / LIVA 12-11-2021 / SAT PM2022 IVA2024";

    /// <summary>
    /// Starts as CurrentRules, the 2026 string, until a caller assigns another, such as the value
    /// from RulesFor.
    /// </summary>
    public string RuleVersion { get; set; } = CurrentRules;

    /// <summary>
    /// Only 2025 and 2026 map to a rules string; any other year, such as 2024, throws
    /// ArgumentOutOfRangeException, with a message built from FiscalYearTables.PendingMessage.
    /// </summary>
    public static string RulesFor(int year) => year switch
    {
        2025 => Rules2025,
        2026 => CurrentRules,
        _ => throw new ArgumentOutOfRangeException(nameof(year), FiscalYearTables.PendingMessage(year) + " PM601 ordinaria.")
    };
    public string Responsable { get; set; } = "";
    public string RevisionSoporte { get; set; } = "";
    public Dossier? Dossier { get; set; }
    public bool StandardGeneralConfirmed { get; set; }
    public bool CoverageReviewed { get; set; }
    public bool ExceptionsReviewed { get; set; }
    public bool CashReviewed { get; set; }
    public bool CreditabilityReviewed { get; set; }
    public bool PayrollReviewed { get; set; }
    public bool PriorCreditReviewed { get; set; }
    /// <summary>
    /// CoefficientYear and ReducedFromMonth stay null until set, and no range is checked here.
    /// </summary>
    public int? CoefficientYear { get; set; }
    public bool ReducedCoefficient { get; set; }
    public int? ReducedFromMonth { get; set; }
    public string CoefficientSource { get; set; } = "";
    public string ReducedAuthorization { get; set; } = "";
    /// <summary>
    /// Each collection starts empty, so a new session never holds a null list or dictionary.
    /// </summary>
    public List<Pm601Field> Fields { get; set; } = [];
    public List<Pm601DocumentDecision> Documents { get; set; } = [];
    public List<Pm601Obligation> Obligations { get; set; } = [];
    public List<string> History { get; set; } = [];
    public Dictionary<string, string> RevisionSnapshot { get; set; } = [];
}
