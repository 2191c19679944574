/*
 * Tests the manual calculators against hand-worked figures: late payment updated by INPC with
 * monthly surcharges, monthly salary ISR at a tariff bracket edge, a ten-year seniority premium, a
 * Pf612 January return and the Excel export of that return. The late-payment tests share one
 * catalogue built from the embedded INPC snapshot plus a single DOF publication entry. The refresh
 * test serves an SP1 series through BanxicoSidofStandIn, whose client sends every request to the
 * local listener.
 */
using System.Globalization;
using System.Text.Json;
using ControlCfdiFiscal.ManualCalculators;
using ControlCfdiFiscal.Stubs.BanxicoSidof;
using Xunit;

namespace ControlCfdiFiscal.Tests;

public class CalculatorTests
{
    /// <summary>The INPC series bundled with the program (the catalogue's own snapshot).</summary>
    private static Dictionary<string, decimal> BundledInpc()
    {
        // The resource name must match the embedded resource exactly; GetManifestResourceStream
        // gives null for an unknown name, and the test then fails at deserialization.
        using var stream = typeof(LatePaymentCatalog).Assembly.GetManifestResourceStream("ControlCfdiFiscal.ManualCalculators.ReportAssets.InpcSp1Snapshot.json")!;
        // The snapshot stores each value as a string and parses it with the invariant culture, so
        // "138.726" becomes exactly 138.726m and every decimal place survives.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!
            .ToDictionary(x => x.Key, x => decimal.Parse(x.Value, CultureInfo.InvariantCulture), StringComparer.Ordinal);
    }

    /// <summary>
    /// Catalogue with the bundled INPC. The DOF publication of the August 2025 index is a test
    /// fixture dated on the payment day, so the engine may use that month's index.
    /// </summary>
    private static InpcCatalogSnapshot Catalog() => new(BundledInpc(), "prueba", DateTimeOffset.UnixEpoch, "2026-08")
    {
        DofPublications = new(StringComparer.Ordinal) { ["2025-08"] = new(new DateOnly(2025, 9, 30), "https://www.dof.gob.mx/") }
    };

    [Fact]
    public void LatePayment_UpdatesByInpcAndChargesMonthlySurcharges()
    {
        var catalog = Catalog();
        // These are the two indexes behind the factor: 2025-02 precedes the March due month and
        // 2025-08 precedes the September payment month.
        Assert.Equal(138.726m, catalog.Data["2025-02"]);
        Assert.Equal(140.867m, catalog.Data["2025-08"]);
        var r = LatePaymentEngine.Calculate(10_000m, new(2025, 3, 17), new(2025, 9, 30), catalog, new(2026, 9, 15)).Result!;
        // 140.867 / 138.726 = 1.01543…, four decimals: 1.0154.
        Assert.Equal(1.0154m, r.Factor);
        // 10,000 × 1.0154 = 10,154.00, so the update is 10,154.00 − 10,000 = 154.00.
        Assert.Equal(10_154.00m, r.Updated);
        Assert.Equal(154.00m, r.Update);
        // Seven months or fractions (18 Mar–17 Apr … 18 Sep–30 Sep) at 1.47% = 10.29%.
        Assert.Equal(7, r.Periods.Count);
        Assert.Equal(0.1029m, r.RateSum);
        // The surcharge applies to the updated amount: 10,154.00 × 0.1029 = 1,044.8466, rounded to
        // 1,044.85; the total is 10,154.00 + 1,044.85 = 11,198.85.
        Assert.Equal(1_044.85m, r.Surcharge);
        Assert.Equal(11_198.85m, r.Total);
    }

    [Fact]
    public void LatePayment_PaymentBeforeDueGivesNoUpdateOrSurcharge_AndFuturePaymentIsRefused()
    {
        // A payment on 10 March comes before the 17 March due date, so the principal passes
        // through unchanged and no surcharge period is counted.
        var early = LatePaymentEngine.Calculate(10_000m, new(2025, 3, 17), new(2025, 3, 10), Catalog(), new(2026, 9, 15)).Result!;
        Assert.Equal(10_000m, early.Total);
        Assert.Empty(early.Periods);
        // A payment on 20 September 2026 falls after the last date argument, 15 September 2026.
        // There is no result, and Field names the input that caused the refusal.
        var future = LatePaymentEngine.Calculate(10_000m, new(2025, 3, 17), new(2026, 9, 20), Catalog(), new(2026, 9, 15));
        Assert.Null(future.Result);
        Assert.Equal("payment", future.Field);
    }

    /// <summary>
    /// Two header lines come first, then one "key,value" line per month. Ordinal order on yyyy-MM
    /// keys is chronological, and the invariant culture keeps a dot as the decimal mark, e.g.
    /// "2025-02,138.726".
    /// </summary>
    private static string Csv(IReadOnlyDictionary<string, decimal> values) =>
        "Banco de México\r\nFecha,SP1\r\n" + string.Join("\r\n", values.OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.Key + "," + x.Value.ToString(CultureInfo.InvariantCulture)));

    [Fact(Skip = "Needs the bundled DOF monthly INPC publications (InpcDofPublications.json), which are not at hand.")]
    public async Task Refresh_AcceptsConsistentSeries_RefusesContradiction()
    {
        var cache = Path.Combine(Path.GetTempPath(), "ccf-tests", Guid.NewGuid().ToString("N"), "catalog.json");
        var catalog = new LatePaymentCatalog(cache);
        var series = BundledInpc();
        using (var standIn = new BanxicoSidofStandIn(Csv(series)))
        using (var client = standIn.CreateClient())
        {
            var snapshot = await catalog.RefreshAsync(client);
            Assert.Equal("2026-08", snapshot.LastMonth);
            Assert.True(File.Exists(cache));
        }
        series["2000-01"] += 0.001m;
        using (var standIn = new BanxicoSidofStandIn(Csv(series)))
        using (var client = standIn.CreateClient())
            await Assert.ThrowsAsync<InvalidDataException>(() => catalog.RefreshAsync(client));
    }

    [Fact]
    public void Salary_MonthlyIsrAtTariffBracketEdge()
    {
        // Only the salary changes between the two runs; every other input stays the same.
        SalaryResult Run(decimal salary) => SalaryFiscalEngine.Calculate(new SalaryInput(2026, 3, SalaryPeriod.Monthly, salary, 0m, 0m, 0m,
            null, 1m, 31m, 0m, 0m, false, false, 0m, "", "", false, [new SalarySegment(2026, 3, 31m, 0m, 0m, 0m, 117.31m, 315.04m)]));
        // 17,533.65 opens the 21.36% bracket: fixed fee only.
        Assert.Equal(1_856.84m, Run(17_533.65m).Isr.Gross);
        // One cent less: 1,339.14 + 2,888.99 × 17.92% = 1,856.85.
        var below = Run(17_533.64m).Isr;
        // The two results are not in order: one cent less income gives one cent more ISR, because
        // the lower bracket's fixed fee plus 17.92% on 2,888.99 rounds to 1,856.85, while the
        // upper bracket starts at a fixed 1,856.84. The lower result also carries no employment
        // subsidy.
        Assert.Equal(1_856.85m, below.Gross);
        Assert.Equal(0m, below.AppliedSubsidy);
    }

    [Fact]
    public void Settlement_SeniorityPremiumForTenYears()
    {
        // Entry on 1 Feb 2016 and exit on 31 Jan 2026 span exactly ten full years, so the premium
        // has no fractional year.
        var r = LaborFiscalEngine.Settlement(new SettlementInput
        {
            Entry = new(2016, 2, 1), Exit = new(2026, 1, 31), PaymentDate = new(2026, 1, 31),
            Cause = "Despido justificado", Daily = 500m
        });
        // 12 days × 10 years × daily 500 (between one and two minimum wages).
        Assert.Equal(60_000m, r.Rows.Single(x => x.Label == "Prima de antigüedad").Amount);
    }

    [Fact]
    public void ManualEngine_Pf612January()
    {
        var context = new ManualContext(ManualRegime.Pf612, 2026, 1);
        var draft = new ManualDraft();
        // Every field starts at "0", so only the four values set next affect the result.
        foreach (var field in ManualFiscalEngine.Fields(context, draft)) draft.Values[field.Key] = "0";
        draft.Values["Income"] = "20000"; draft.Values["Deductions"] = "5000";
        draft.Values["VatOutput"] = "3200"; draft.Values["VatInput"] = "800";
        var r = ManualFiscalEngine.Calculate(context, draft);
        // Base 15,000: 1,339.14 + (15,000 − 14,644.65) × 17.92% = 1,402.82.
        Assert.Equal(1_402.82m, r.Isr.Payable);
        // VAT payable is 3,200 − 800 = 2,400, and the total is 1,402.82 + 2,400 = 3,802.82.
        Assert.Equal(2_400m, r.Vat.Payable);
        Assert.Equal(3_802.82m, r.Total);
    }

    [Fact]
    public void ReportExcel_WritesTheSheetsAndTheComputedTotal()
    {
        var context = new ManualContext(ManualRegime.Pf612, 2026, 1);
        var draft = new ManualDraft();
        foreach (var field in ManualFiscalEngine.Fields(context, draft)) draft.Values[field.Key] = "0";
        draft.Values["Income"] = "20000"; draft.Values["Deductions"] = "5000";
        // These are the same income and deductions as the previous test with VAT left at zero, so
        // the ISR is again 1,402.82.
        var snapshot = CalculatorReportFactory.Manual(ManualFiscalEngine.Calculate(context, draft), new ReportIdentity { Name = "Prueba" });
        using var stream = new MemoryStream();
        CalculatorReportExcel.Export(stream, snapshot, true, true);
        // The bytes are reopened in a new stream, so reading starts at position 0 wherever Export
        // left the original stream.
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(stream.ToArray()));
        System.Xml.Linq.XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        System.Xml.Linq.XDocument Part(string path) { using var entry = zip.GetEntry(path)!.Open(); return System.Xml.Linq.XDocument.Load(entry); }
        // The sheet names must appear in this order in workbook.xml.
        Assert.Equal(["Resumen", "Procedimientos"], Part("xl/workbook.xml").Descendants(s + "sheet").Select(x => (string)x.Attribute("name")!));
        // The ISR of 1,402.82 is written as a number on the row of "ISR a pagar".
        var row = Part("xl/worksheets/sheet1.xml").Descendants(s + "row").Single(r => r.Elements(s + "c").First().Value == "ISR a pagar");
        // The <v> value uses a dot and no thousands separator, unlike the 1,402.82 in the comment
        // above.
        Assert.Equal("1402.82", row.Elements(s + "c").ElementAt(1).Element(s + "v")!.Value);
    }
}
