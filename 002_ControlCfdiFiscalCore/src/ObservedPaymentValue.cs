namespace ControlCfdiFiscal.Core;
using System.Globalization;

// Literal del XML abierto y valor fuerte derivado de ese mismo literal: nunca se
// reinterpreta cultura, fecha local ni redondeo del XML sellado. Si el formato no
// corresponde, el valor tipado queda ausente y la celda conserva el texto original.
public sealed record ObservedPaymentValue(string? Literal)
{
    public bool IsPresent => Literal is not null;
    public decimal? DecimalValue => Literal is not null
        && decimal.TryParse(Literal, NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v)
        && Normalize(Literal)==Normalize(v.ToString("0.############################", CultureInfo.InvariantCulture))
            ? v : null;
    /// <summary>
    /// No offset or time-zone suffix is accepted, so no local-time conversion happens.
    /// </summary>
    public DateTime? DateValue => Literal is not null
        && DateTime.TryParseExact(Literal, ["yyyy-MM-dd","yyyy-MM-dd'T'HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;
    public object? NumericCell => DecimalValue ?? (object?)Literal;
    public object? DateCell => DateValue ?? (object?)Literal;
    private static string Normalize(string text)
    {
        // Negative zero normalizes to "0", so "-0.00" matches the parsed 0.
        var neg = text.StartsWith('-');
        if (text.StartsWith('-') || text.StartsWith('+')) text = text[1..];
        // An empty whole part becomes "0", so ".5" and "0.5" compare equal.
        var parts=text.Split('.'); var whole=parts[0].TrimStart('0'); if(whole.Length==0) whole="0"; var frac=parts.Length==2?parts[1].TrimEnd('0'):"";
        return (neg&&(whole!="0"||frac.Length>0)?"-":"")+whole+(frac.Length>0?"."+frac:"");
    }
}

// Valor observado en o bajo DoctoRelacionado; Paid, PreviousBalance y
// Remaining representan las magnitudes de la aplicación mientras todos los
// campos literales permanecen para reconstruir documento/impuesto sin crear
// efectivo paralelo. No calcula deltas ni autoriza flujo documental.
public sealed record ObservedPaymentApplication(string RepUuid,string XmlSha256,int PaymentNumber,int DocumentNumber,string Path,IReadOnlyList<ObservedXmlField> Fields,IReadOnlyList<ObservedTaxDetail> Taxes)
{
    public ObservedPaymentValue Field(string name)=>DocumentaryPaymentProjection.Field(Fields,name);
    public string? InvoiceUuid=>Field("IdDocumento").Literal;
    public string? Currency=>Field("MonedaDR").Literal;
    public string? Installment=>Field("NumParcialidad").Literal;
    /// <summary>
    /// Absent or non-round-tripping amounts are null, never zero.
    /// </summary>
    public decimal? Paid=>Field("ImpPagado").DecimalValue;
    public decimal? PreviousBalance=>Field("ImpSaldoAnt").DecimalValue;
    public decimal? Remaining=>Field("ImpSaldoInsoluto").DecimalValue;
    public decimal? Equivalence=>Field("EquivalenciaDR").DecimalValue;
}
