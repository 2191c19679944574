/*
 * Immutable record of one labeled labor amount with optional exempt, taxable and integrable parts.
 */
namespace ControlCfdiFiscal.ManualCalculators;

public sealed record LaborRow(string Group, string Label, decimal? Amount,
    decimal? Exempt, decimal? Taxable, decimal NoIncome = 0, decimal? Integrable = null,
    string Note = "");
