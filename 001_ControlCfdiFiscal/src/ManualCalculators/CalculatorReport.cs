/*
 * Defines the plain data a calculator report is built from: identity options, formatted values,
 * labeled lines, and titled sections with optional column headers. Each value carries a format key
 * that decides how a decimal becomes display text.
 */
using System.Globalization;
namespace ControlCfdiFiscal.ManualCalculators;

public sealed class ReportIdentity
{
    public string Name { get; set; } = "";
    public string Rfc { get; set; } = "";
    public bool IncludeRfc { get; set; }
    public bool IncludeGenerated { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
    /// <summary>
    /// Gives an independent copy, because every member is a string, a bool or a nullable DateTime.
    /// </summary>
    public ReportIdentity Copy() => (ReportIdentity)MemberwiseClone();
}
public sealed record ReportValue(object? Value, string Format = "text")
{
    /// <summary>
    /// Null shows "Pendiente", and only decimals use the format key. For example, 1234.5 as money
    /// gives "$1,234.50" and 0.125 as fractionPercent gives "12.5%". Other types fall back to
    /// invariant Convert.ToString.
    /// </summary>
    public string Text => Value is null ? "Pendiente" : Value is decimal amount ? Format switch
    {
        "money" => "$" + amount.ToString("N2", CultureInfo.GetCultureInfo("es-MX")),
        "coefficient" => amount.ToString("0.0000", CultureInfo.InvariantCulture),
        "percent" => amount.ToString("0.####", CultureInfo.InvariantCulture) + "%",
        "fractionPercent" => amount.ToString("0.####%", CultureInfo.InvariantCulture),
        _ => amount.ToString("0.####", CultureInfo.InvariantCulture)
    } : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "Pendiente";
}
public sealed record ReportLine(string Label, IReadOnlyList<ReportValue> Values, string Style = "", string Note = "")
{
    /// <summary>
    /// Shortcut for the common single-value line, which defaults to money format.
    /// </summary>
    public ReportLine(string label, object? value, string format = "money", string style = "", string note = "") : this(label, [new ReportValue(value, format)], style, note) { }
}
public sealed record ReportSection(string Title, IReadOnlyList<ReportLine> Rows, IReadOnlyList<string>? Columns = null);
