/*
 * Computes rental income tax from a tariff embedded as a JSON resource, choosing rows by year and
 * frequency. Calculate rounds the basis, finds its band, and splits the tax against withholding
 * into what is payable and what is left over. QuarterLimit and the month helpers give period
 * bounds.
 */
using System.Globalization;
using System.Text.Json;
using ControlCfdiFiscal.Core.PfGeneral;

namespace ControlCfdiFiscal.Core.Rental606;
public static class Rental606Rules
{
    public const string Version="PF606-ART116-BVI-2025-2026-v1";
    /// <summary>
    /// Parsed once, on first use of the class; a missing resource surfaces as a type initialization
    /// failure.
    /// </summary>
    private static readonly JsonDocument Data=Load();
    private static JsonDocument Load(){using var s=typeof(Rental606Rules).Assembly.GetManifestResourceStream("Rental606.Tariffs")??throw new InvalidOperationException("Tarifas606 ausentes.");return JsonDocument.Parse(s);}
    public static IReadOnlyList<Pf612Bracket> Tariff(int year,Rental606PeriodMode mode)
    {
        // Only 2025 and 2026 are accepted; Unknown is rejected before any rows are read.
        if(year is not (2025 or 2026) || mode==Rental606PeriodMode.Unknown)throw new ArgumentException("Ejercicio/frecuencia606 requeridos.");
        var rows=Data.RootElement.GetProperty("rows").EnumerateArray().Where(r=>r.GetProperty("year").GetInt32()==year&&r.GetProperty("frequency").GetString()==mode.ToString());
        // A null upper marks the open-ended top band. If no rows match, the result is an empty
        // array.
        return rows.Select(r=>new Pf612Bracket(dec(r,"lower"),r.GetProperty("upper").ValueKind==JsonValueKind.Null?null:dec(r,"upper"),dec(r,"fixed"),dec(r,"percent"))).ToArray();
    }
    private static decimal dec(JsonElement r,string k)=>decimal.Parse(r.GetProperty(k).GetString()!,CultureInfo.InvariantCulture);
    public static string Source(int y)=>Pf612Rules.Source(y);
    public static string SourceHash(int y)=>Pf612Rules.SourceHash(y);
    public static Rental606Arithmetic Calculate(int year,Rental606PeriodMode mode,decimal income,decimal deductions,decimal retention)
    {
        if(new[]{income,deductions,retention}.Any(v=>v<0))throw new ArgumentException("Importe negativo requiere tratamiento revisado.");
        var raw=Math.Max(0,income-deductions);
        var basis=decimal.Round(raw,2,MidpointRounding.AwayFromZero);
        // A zero basis skips the tariff entirely. Single throws when no band, or more than one,
        // covers the basis. Example: a basis of 10000 in a band with Lower 9000, Fixed 500 and
        // Percent 10 gives 500 + 1000 × 10 / 100 = 600.
        var band=basis==0?null:Tariff(year,mode).Single(b=>basis>=b.Lower&&(b.Upper is null||basis<=b.Upper));
        var exact=band==null?0:band.Fixed+(basis-band.Lower)*band.Percent/100m;
        var cents=decimal.Round(exact,2,MidpointRounding.AwayFromZero);
        // At most one of Payable and UnappliedRetention can be positive.
        return new(income,deductions,raw,basis,band,exact,cents,retention,Math.Max(0,cents-retention),Math.Max(0,retention-cents));
    }
    public static (decimal Minimum,decimal Maximum,string Source)QuarterLimit(int year,int month)
    {
        decimal monthly,daily;
        if(year==2025&&month==1){monthly=3300.53m;daily=108.57m;}
        else if(year==2025||year==2026&&month==1){monthly=3439.46m;daily=113.14m;}
        else if(year==2026){monthly=3566.22m;daily=117.31m;}
        else throw new ArgumentException("UMA fuera catálogo.");
        // Example for 2026 after January: 3566.22 × 10 = 35662.20 and 117.31 × 30.4 × 10 =
        // 35662.24, so Minimum is 35662.20 and Maximum is 35662.24.
        var monthlyLimit=monthly*10;var dailyLimit=daily*30.4m*10;
        return(Math.Min(monthlyLimit,dailyLimit),Math.Max(monthlyLimit,dailyLimit),$"INEGI UMA efectiva {year}-{month:00}:10×mensual y10×diaria×30.4; límite específico SAT no confirmado.");
    }
    /// <summary>
    /// Quarterly maps a month to its quarter's first month, e.g. 5 → 4, so LastMonth gives 6; other
    /// modes return the month unchanged.
    /// </summary>
    public static int FirstMonth(int month,Rental606PeriodMode mode)=>mode==Rental606PeriodMode.Quarterly?((month-1)/3)*3+1:month;
    public static int LastMonth(int month,Rental606PeriodMode mode)=>mode==Rental606PeriodMode.Quarterly?FirstMonth(month,mode)+2:month;
}
