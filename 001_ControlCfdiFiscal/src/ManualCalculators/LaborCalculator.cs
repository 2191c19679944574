using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.ManualCalculators;

/// <summary>Outcome of a labour liquidation: itemised lines, totals and missing data.</summary>
public sealed record LaborResult(
    string Title,
    DateOnly PaymentDate,
    IReadOnlyList<LaborRow> Rows,
    decimal? Gross, decimal? Exempt, decimal? Taxable, decimal NoIncome,
    decimal? Integrable, decimal? Isr, decimal? Net,
    IReadOnlyDictionary<string, string> Missing,
    IReadOnlyList<string> Notes)
{
    /// <summary>Payroll reconciliation — populated by payroll liquidations; null otherwise.</summary>
    public SalaryResult? Payroll { get; init; }

    // ----- Payroll-level reconciliation -----
    // Populated by the payroll liquidations; null on the informative calculators.

    /// <summary>Cash gross — the money component.</summary>
    public decimal? CashGross { get; init; }

    /// <summary>Value of the wages paid in kind.</summary>
    public decimal? InKindGross { get; init; }

    /// <summary>Worker's share of the security quotas.</summary>
    public decimal? WorkerQuota { get; init; }

    /// <summary>Employer's share of the security quotas.</summary>
    public decimal? EmployerQuota { get; init; }

    /// <summary>How ISR was determined: "Calculado" or "Ingresado".</summary>
    public string IsrOrigin { get; init; } = "Calculado";

    /// <summary>How the worker's quota was determined.</summary>
    public string QuotaOrigin { get; init; } = "";

    /// <summary>Portion of Isr from the ordinary cascade; null when the calculation was not decomposed into special and ordinary.</summary>
    public decimal? OrdinaryIsr { get; init; }

    /// <summary>Portion of Isr from the special cascade; null when the calculation was not decomposed into special and ordinary.</summary>
    public decimal? SpecialIsr { get; init; }

    /// <summary>Base that was taxed at the special rates, when there is one; null otherwise.</summary>
    public decimal? SpecialTaxable { get; init; }

    /// <summary>Marks the result as a judicial estimate.</summary>
    public bool JudicialEstimate { get; init; }
}

/// <summary>One day of a schedule worked beyond the ordinary schedule.</summary>
public sealed record ExtraDay(
    System.DateOnly Date,
    decimal Hours,
    bool RestWorked = false,
    bool SubstituteRest = false);

/// <summary>A benefit the employer delivers that is not monetary.</summary>
public sealed record Benefit(
    string Kind,
    decimal? Value,
    decimal? WorkerPaid,
    bool InKind,
    string TaxTreatment,
    int Meals = 3,
    bool Requirements = false);
