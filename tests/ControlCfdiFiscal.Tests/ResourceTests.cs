/*
 * Reads each embedded data file through the rule class that loads it and spot-checks known rows.
 * It covers the PF 612 accumulated tariffs and their source hash, the rental monthly and quarterly
 * tariffs, the 54-field DIOT layout with its country catalogue, and the payment-form catalogue
 * used for the banked column.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Diot;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Rental606;
using Xunit;

namespace ControlCfdiFiscal.Tests;

/// <summary>Each embedded data file read through the code that loads it.</summary>
public class ResourceTests
{
    /// <summary>
    /// Flattens brackets into value tuples, so tables of Pf612Bracket and IsrBracket can be
    /// compared element by element.
    /// </summary>
    static object[] Rows(IEnumerable<Pf612Bracket> t) => t.Select(b => (object)(b.Lower, b.Upper, b.Fixed, b.Percent)).ToArray();
    static object[] Rows(IEnumerable<IsrBracket> t) => t.Select(b => (object)(b.Lower, b.Upper, b.Fixed, b.Percent)).ToArray();

    [Fact]
    public void Pf612TariffForMarch2026IsTheAccumulatedMarchTable()
    {
        var march = Pf612Rules.Tariff(2026, 3);
        Assert.Equal(Rows(Isr2026Tariffs.ForMonth(2026, 3)), Rows(march));
        Assert.Equal(new Pf612Bracket(2533.78m, 21505.53m, 48.66m, 6.40m), march[1]);
        // The PF 612 rules report the same SHA-256 as the 2026 ISR tariff data they are built
        // from.
        Assert.Equal(Isr2026Tariffs.SourceSha256, Pf612Rules.SourceHash(2026));
        // 2025 March: the monthly Anexo 8 table times three.
        Assert.Equal(new Pf612Bracket(2238.13m, 18996.15m, 42.96m, 6.40m), Pf612Rules.Tariff(2025, 3)[1]);
    }

    [Fact]
    public void Rental606TariffsAreTheMonthlyTableAndItsQuarterlySum()
    {
        // The monthly rental tariff for 2026 is the plain January table, with no accumulation.
        Assert.Equal(Rows(Isr2026Tariffs.ForMonth(2026, 1)), Rows(Rental606Rules.Tariff(2026, Rental606PeriodMode.Monthly)));
        // The 2025 quarterly rental tariff equals the PF 612 March table, which is three monthly
        // tables.
        Assert.Equal(Rows(Pf612Rules.Tariff(2025, 3)), Rows(Rental606Rules.Tariff(2025, Rental606PeriodMode.Quarterly)));
    }

    [Fact]
    public void DiotLayoutHas54FieldsAndTheCountryCatalogue()
    {
        Assert.Equal(54, DiotTxt.FieldNames.Count);
        Assert.Equal("IVA retenido por el contribuyente", DiotTxt.FieldNames[47]);
        Assert.Contains("USA", DiotPreparation.Countries);
        Assert.Contains("ZZZ", DiotPreparation.Countries);
    }

    [Fact]
    public void PaymentFormCatalogueGivesTheBankedColumn()
    {
        var date = new DateTime(2025, 6, 30);
        // Banked returns a nullable bool that is checked at a date. Code 03 is banked, 01 is not,
        // and 99 gives null, marked neither way.
        Assert.True(Pm601VatPreload.Banked("03", date));
        Assert.False(Pm601VatPreload.Banked("01", date));
        Assert.Null(Pm601VatPreload.Banked("99", date));
    }
}
