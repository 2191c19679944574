/*
 * Decides which preload figures may appear as numbers in a book and which must be blanked, and
 * defines the records for a book's cells, row bindings and snapshot. Metric, concept and total
 * values each build on the one before it, so a null at any step spreads upward into the result.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Immutable;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public static class PreloadBookPresentation
{
    /// <summary>
    /// Yields null when the metric is missing or its Origin contains "supuesto" in any letter case,
    /// so assumed figures never show as values.
    /// </summary>
    public static decimal? MetricValue(PreloadMetric? m)
    {
        return m is not null &&
               !m.Origin.Contains("supuesto", StringComparison.OrdinalIgnoreCase)
            ? m.Value : null;
    }
    public static decimal? ConceptValue(PreloadResult r, PreloadConcept c)
    {
        // An unsourced assumption hides the concept, except a NOMINA concept with zero payable
        // whose assumptions mention a provisional documentary basis, which still shows 0.
        if (c.Assumptions.Any(s => s.StartsWith("SUPUESTO SIN FUENTES:", StringComparison.Ordinal)) &&
            !(c.Code == "NOMINA" && c.Payable == 0m &&
              c.Assumptions.Any(s => s.Contains(
                "documental provisional", StringComparison.Ordinal))))
            return null;

        // For ISR under Pf612 or ResicoPm from month 2 on, the payable is blanked when the
        // "Previous" metric is missing or assumed; in month 1 it is returned as is.
        if (c.Code == "ISR" &&
            r.Context.Profile is PreloadProfile.Pf612
                or PreloadProfile.ResicoPm &&
            r.Context.Taxpayer.Month > 1)
            return MetricValue(r.Metrics
                .LastOrDefault(m => m.Code == "Previous")) is null
                ? null : c.Payable;
        return c.Payable;
    }
    public static decimal? MetricValue(
        PreloadResult? r, PreloadPeriodCapture? p, string key)
    {
        decimal? value = MetricValue(r?.Metrics
            .LastOrDefault(m => m.Code == key));
        if (r is null)
            return null;
        // Maps the key to the metric that flags whether its XML source was known; an empty string
        // means no such check.
        string known = key switch
        {
            "Rate" or "IsrBasis" or "RentalCarryUsed" or
            "RentalRetentionExcess" or "TariffLower" or
            "TariffFixed" or "TariffPercent" =>
                "IsrIncomeXmlKnown",
            "IsrIncome" => "IsrIncomeXmlKnown",
            "IsrHeld" => "IsrHeldXmlKnown",
            "Expenses" => "ExpensesXmlKnown",
            "VatOutput" => "VatOutputXmlKnown",
            "VatInput" => "VatInputXmlKnown",
            "VatClientRetention" => "VatHeldXmlKnown",
            _ => ""
        };
        // When the tax is taken from XML, or no capture is given, a flag metric present with a
        // null Value blanks the figure; for example, "VatInput" with a null VatInputXmlKnown
        // returns null.
        if (known.Length > 0 &&
            (p?.IsXml(key.StartsWith("Vat") ? "IVA" : "ISR") ?? true))
        {
            PreloadMetric? xml = r.Metrics
                .LastOrDefault(m => m.Code == known);
            if (xml is not null && xml.Value is null)
                value = null;
        }
        if (key == "VatCreditApplied" &&
            (p?.IsXml("IVA") ?? true) &&
            (r.Metrics.LastOrDefault(
                    m => m.Code == "VatOutputXmlKnown")?.Value is null &&
             r.Metrics.LastOrDefault(
                    m => m.Code == "VatInputXmlKnown")?.Value is null))
            value = null;
        // With no capture, the Choices lookup yields null, which is not "No", so the payroll
        // counts are blanked.
        if (key is "PayrollWorkers" or "PayrollCfdiCount" &&
            r.Metrics.LastOrDefault(
                m => m.Code == "PayrollGrossXmlKnown")?.Value is null &&
            p?.Choices.GetValueOrDefault("PayrollApplies") != "No")
            value = null;
        return value;
    }
    /// <summary>
    /// One blank concept blanks the whole total; no concepts at all give 0.
    /// </summary>
    public static decimal? Total(PreloadResult r) =>
        r.Concepts.Any(c => ConceptValue(r, c) is null) ? null :
        r.Concepts.Sum(c => ConceptValue(r, c)!.Value);
}

public sealed record PreloadBookCell(
    int Row, int Month, object? Value, string Origin,
    string Uuids, int DetailRow
);

public sealed record PreloadBookBinding(
    string Key, string Label, string Concept = "ISR", bool Sum = true
);

public sealed record PreloadBookSnapshot(
    PreloadContext Context,
    string Template,
    IReadOnlyDictionary<int, PreloadBookBinding> Layout,
    IReadOnlyList<PreloadBookCell> Cells,
    IReadOnlyList<Pm601ReportTable> Tables,
    PreloadPaper Paper,
    PreloadYearCapture Capture
);
