/*
 * Checks each regime's tax calculator against figures traced by hand: the PM 601 provisional
 * payment, the RESICO PF rate, the PF 612 accumulated tariff, platform retention rates and the
 * rental working paper with the blind 35 percent deduction. Each test builds its inputs inline,
 * calls one static rule and compares exact decimals, so a changed table row or rounding step shows
 * up as a changed number. A last pair of tests covers the encrypted rental store's round trip and
 * the refusal of a year the PM 601 rules do not cover.
 */
using System.Text.Json;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Platforms;
using ControlCfdiFiscal.Core.Resico;
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

public class ModuleTests
{
    /// <summary>
    /// Fixes March 2026 in MXN and the optional 35 percent method, so callers vary only income,
    /// predial and ISR withheld.
    /// </summary>
    static RentalIsrWorkingPaperInput Blind35(decimal income, decimal predial, decimal withheld) =>
        new(new AssistedRentalIsrInput(2026, 3, "MXN", income, 0m, withheld, true, false), RentalDeductionMethod.Optional35Percent, predial, true, true);

    [Fact]
    public void Pm601MonthlyPaymentIsThirtyPercentOfTheCoefficientUtilityLessPayments()
    {
        // 1,000,000 × 0.20 − 50,000 = 150,000 utility; × 30% = 45,000; − 10,000 − 5,000 = 30,000.
        var estimate = Pm601Rules.Calculate(2026, new Pm601Inputs(0.20m, 1_000_000m, 50_000m, 10_000m, 5_000m, "captura de prueba"));

        Assert.Equal(150_000m, estimate.Utility);
        Assert.Equal(45_000m, estimate.GrossIsr);
        Assert.Equal(30_000m, estimate.Payment);
    }

    [Fact]
    public void ResicoPfRateFollowsTheMonthlyIncome()
    {
        // 60,000 falls in 50,000.01–83,333.33: 1.5% gives 900; the 200 withheld leaves 700.
        var result = ResicoRules.Pf(60_000m, 200m);

        Assert.Equal(0.015m, result.Rate);
        Assert.Equal(900m, result.Caused);
        Assert.Equal(700m, result.Payable);
        // The rate is picked from the month's income alone. 25,000 lands in a lower bracket than
        // 60,000, so the rate is 1 percent.
        Assert.Equal(0.01m, ResicoRules.Pf(25_000m, 0m).Rate);
    }

    [Fact]
    public void Pf612AppliesDeductionsAndTheAccumulatedTariff()
    {
        // March 2026, accumulated: 150,000 − 50,000 = 100,000 in 52,600.93–106,088.49:
        // 5,570.52 + 47,399.07 × 21.36% = 15,694.961352; − 1,000 withheld − 2,000 paid = 12,694.961352.
        var result = Pf612Rules.Calculate(2026, 3, 150_000m, 50_000m, 0m, 0m, 1_000m, 2_000m);

        Assert.Equal(100_000m, result.TariffBasis);
        Assert.Equal(52_600.93m, result.Bracket.Lower);
        Assert.Equal(15_694.961352m, result.Caused);
        Assert.Equal(12_694.961352m, result.Payable);
        // PayPesos turns the payable into whole pesos: 12,694.961352 becomes 12,695.
        Assert.Equal(12_695m, Pf612Rules.PayPesos(result.Payable));
    }

    [Fact]
    public void Platform625RetentionRatesAndOwnPayment()
    {
        // 2026: transport 10,000 × 2.1% = 210, goods 20,000 × 2.5% = 500; 600 withheld leaves 110.
        var tax = PlatformRules.RateTax(2026, [(PlatformActivity.TransportDelivery, 10_000m), (PlatformActivity.GoodsServices, 20_000m)]);

        Assert.Equal(710m, tax);
        Assert.Equal(110m, PlatformRules.OwnRatePayment(tax, 600m));
        // The same 20,000 of goods in 2025 gives 200, which is 1 percent, so the rate depends on
        // the year passed in.
        Assert.Equal(200m, PlatformRules.RateTax(2025, [(PlatformActivity.GoodsServices, 20_000m)]));
    }

    [Fact]
    public void Rental606BlindDeductionIsThirtyFivePercentPlusPredial()
    {
        // 20,000 × 35% = 7,000 + 500 predial = 7,500; basis 12,500 in 7,168.52–12,598.02:
        // 420.95 + 5,331.48 × 10.88% = 1,001.015024 → 1,001.02; − 1,000 withheld = 1.02.
        var result = RentalIsrWorkingPaper.Calculate(Blind35(20_000m, 500m, 1_000m));

        Assert.Equal(7_000m, result.OptionalDeduction);
        Assert.Equal(7_500m, result.CalculationInput.ReviewedDeductions);
        Assert.Equal(12_500m, result.Tax.Basis);
        Assert.Equal(1_001.02m, result.Tax.GrossIsr);
        Assert.Equal(1.02m, result.Tax.EstimatedPayable);
    }

    [Fact]
    public void RentalWorkingPaperReopensAsSaved()
    {
        var identity = RentalTaxpayerIdentity.FromProfile(new TaxpayerProfile("AAAA010101AAA", TaxpayerKind.PersonaFisica, 2026, 3));
        var capture = EncryptedRentalWorkingPaperStore.Capture(Blind35(20_000m, 500m, 1_000m), identity);

        // The capture is serialized with System.Text.Json and read back through the validating
        // path. Record equality then shows that no field is lost or altered.
        var reopened = EncryptedRentalWorkingPaperStore.DeserializeValidated(JsonSerializer.SerializeToUtf8Bytes(capture));

        Assert.Equal(capture, reopened);
        // A capture whose FormatVersion is changed to 9 is refused with InvalidDataException
        // instead of loading.
        Assert.Throws<InvalidDataException>(() => EncryptedRentalWorkingPaperStore.DeserializeValidated(JsonSerializer.SerializeToUtf8Bytes(capture with { FormatVersion = 9 })));
    }

    [Fact]
    public void Pm601RefusesAYearOutsideItsRules()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Pm601Session.RulesFor(2024));
        // For the same year the two entry points differ: RulesFor throws, while Calculate returns
        // an estimate whose Payment is null.
        Assert.Null(Pm601Rules.Calculate(2024, new Pm601Inputs(0.20m, 1_000_000m, 0m, 0m, 0m, "captura")).Payment);
    }
}
