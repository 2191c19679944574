/*
 * Holds payroll presence data for one RFC and year, keyed by month; the hash of the file it was
 * loaded from is kept out of serialization.
 */
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public sealed class PayrollPresenceYear
{
    public int FormatVersion { get; set; } = 1;
    public string Rfc { get; set; } = "";
    public int Year { get; set; }
    public Dictionary<int, PayrollPresencePeriod> Periods { get; set; } = new();
    [JsonIgnore] public string LoadedFileSha256 { get; set; } = "";

    public PayrollPresencePeriod Period(int month)
    {
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        // A missing month is created and stored on first access, so reading a period also adds it
        // to Periods.
        if (!Periods.TryGetValue(month, out var value)) Periods[month] = value = new();
        return value;
    }
}
