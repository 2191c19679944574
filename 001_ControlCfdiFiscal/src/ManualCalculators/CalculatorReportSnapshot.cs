/*
 * Holds a fixed snapshot of a calculator report: its pages, identity, an optional receipt page and
 * creation time. Helpers pick which pages to output and check whether the identity is complete
 * enough to deliver.
 */
namespace ControlCfdiFiscal.ManualCalculators;

public sealed record ReportPage(
    string Name,
    IReadOnlyList<ReportSection> Sections,
    IReadOnlyList<string> Notes);

public sealed record CalculatorReportSnapshot(
    string Title,
    string Period,
    ReportIdentity Identity,
    bool Example,
    DateTimeOffset Generated,
    IReadOnlyList<ReportPage> Pages,
    ReportPage? Receipt = null)
{
    public bool RequiresRange { get; init; }

    /// <summary>
    /// With details, all pages are returned, otherwise only the first. The receipt is added only
    /// when requested and present, so empty Pages with no receipt gives an empty list.
    /// </summary>
    public IReadOnlyList<ReportPage> SelectedPages(bool details, bool receipt)
        => details ? Pages.Concat(receipt && Receipt is not null ? new[] { Receipt } : Array.Empty<ReportPage>()).ToArray()
            : Pages.Take(1).Concat(receipt && Receipt is not null ? new[] { Receipt } : Array.Empty<ReportPage>()).ToArray();

    public string DisplayName => !string.IsNullOrWhiteSpace(Identity.Name)
        ? Identity.Name.Trim() : "Sin capturar";

    /// <summary>
    /// Checks run in order (name, then RFC only if IncludeRfc, then the date range only if
    /// RequiresRange) and the first failing message is returned. An empty string means complete.
    /// </summary>
    public string MissingIdentity => string.IsNullOrWhiteSpace(Identity.Name)
        ? "Falta nombre o razón social para entregar el reporte."
        : Identity.IncludeRfc && string.IsNullOrWhiteSpace(Identity.Rfc)
            ? "Falta el RFC seleccionado para entregar el reporte."
            : RequiresRange && (Identity.Start is null || Identity.End is null || Identity.End < Identity.Start)
                ? "Falta un rango real de nómina válido para entregar el reporte."
                : "";
}
