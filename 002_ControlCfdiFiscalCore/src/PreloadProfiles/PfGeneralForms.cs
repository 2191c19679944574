/*
 * Formats preloaded PDF rows for display: each section holds rows and notes, and each row turns
 * its amount into text according to its kind.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;
public sealed record PreloadPdfSection(string Title, IReadOnlyList<PreloadPdfRow> Rows, IReadOnlyList<string>Notes);
public sealed record PreloadPdfRow(string Label,decimal? Value,PreloadPdfValueKind Kind=PreloadPdfValueKind.Money,string? Literal=null)
{
    /// <summary>
    /// A Literal always wins, and a null Value shows Pendiente. Percent multiplies by 100 (0.125 →
    /// 12.5 %), while PercentPoints prints the value as is (12.5 → 12.5 %). Ratio alone uses the
    /// invariant culture.
    /// </summary>
    public string Display=>Literal ?? (Value is not decimal d?"Pendiente":Kind switch{
        PreloadPdfValueKind.Money=>d.ToString("C2",CultureInfo.GetCultureInfo("es-MX")),
        PreloadPdfValueKind.Number=>d.ToString("N0",CultureInfo.GetCultureInfo("es-MX")),
        PreloadPdfValueKind.Ratio=>d.ToString("0.####",CultureInfo.InvariantCulture),
        PreloadPdfValueKind.Percent=>(d*100m).ToString("0.##",CultureInfo.GetCultureInfo("es-MX"))+" %",
        PreloadPdfValueKind.PercentPoints=>d.ToString("0.##",CultureInfo.GetCultureInfo("es-MX"))+" %",
        _=>d.ToString(CultureInfo.GetCultureInfo("es-MX"))});
}
