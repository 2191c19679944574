/*
 * Computes a monthly provisional ISR and VAT estimate from hand-entered amounts. Input is
 * validated first; the taxable base is income less deductions, PTU and applied loss, taxed with
 * the month's bracket from Isr.ForMonth. The result is then netted against payments, withholdings
 * and credits, with shortfalls and excesses reported as separate non-negative fields.
 */
using Isr = ControlCfdiFiscal.Core.Isr2026Tariffs;
namespace ControlCfdiFiscal.Core;
/// <summary>Captura mensual asistida; no integra bancos ni importa CFDI automáticamente.</summary>
public sealed record AssistedTaxInput(int Year,int Month,bool GeneralBusinessPfConfirmed,decimal Income,decimal Deductions,decimal Ptu,decimal AppliedLoss,decimal PreviousIsrPayments,decimal WithheldIsr,decimal OutputVat,decimal CreditableVat,decimal WithheldVat,decimal PriorVatCreditToApply);
/// <summary>Resultado local provisional; obligaciones y pagos se revisan antes de presentar.</summary>
public sealed record AssistedTaxResult(decimal TaxBase,IsrBracket? Bracket,decimal IsrBeforeCredits,decimal IsrPayable,decimal IsrExcessCredits,decimal VatBeforePriorCredit,decimal VatPayable,decimal VatCurrentCredit,decimal PriorVatCreditApplied);
public static class AssistedTaxCalculator{
    static decimal Money(decimal value)=>decimal.Round(value,2,MidpointRounding.AwayFromZero);
    public static AssistedTaxResult Calculate(AssistedTaxInput input){
        ArgumentNullException.ThrowIfNull(input);var tariffs=Isr.ForMonth(input.Year,input.Month);
        if(!input.GeneralBusinessPfConfirmed)throw new ArgumentException("Confirma persona física, actividad empresarial/profesional, régimen general y datos revisados.");
        // Money(v)!=v rejects amounts with more than two decimals: for example, 10.005 rounds to
        // 10.01 and fails.
        if(new[]{input.Income,input.Deductions,input.Ptu,input.AppliedLoss,input.PreviousIsrPayments,input.WithheldIsr,input.OutputVat,input.CreditableVat,input.WithheldVat,input.PriorVatCreditToApply}.Any(v=>v<0||v>1000000000000m||Money(v)!=v))throw new ArgumentException("Usa importes MXN no negativos, con máximo dos decimales y hasta un billón.");
        if(input.Month==1&&input.PreviousIsrPayments!=0m)throw new ArgumentException("En enero no hay pagos provisionales de meses anteriores del mismo ejercicio.");
        var availableProfit=Math.Max(0m,input.Income-input.Deductions-input.Ptu);
        // Rejecting a loss above the available profit keeps the basis at zero or above.
        if(input.AppliedLoss>availableProfit)throw new ArgumentException("La pérdida fiscal aplicada no puede superar la utilidad disponible. Captura sólo la parte procedente, ya actualizada.");
        var basis=availableProfit-input.AppliedLoss;
        // A zero basis has no bracket. Single throws if the month's brackets match the basis more
        // than once or not at all.
        var bracket=basis==0m?null:tariffs.Single(r=>basis>=r.Lower&&(r.Upper is null||basis<=r.Upper.Value));
        // For example, Lower 1000, Fixed 50, Percent 10 and basis 1500 give 50 + 500 × 10 / 100 =
        // 100.
        var isr=bracket is null?0m:Money(bracket.Fixed+(basis-bracket.Lower)*bracket.Percent/100m);
        var isrFinal=isr-input.PreviousIsrPayments-input.WithheldIsr;
        var netVat=input.OutputVat-input.CreditableVat-input.WithheldVat;
        // When net VAT is zero or negative, only a prior credit of zero passes.
        if(input.PriorVatCreditToApply>Math.Max(0m,netVat))throw new ArgumentException("El saldo anterior de IVA a aplicar no puede superar el IVA a cargo del mes. No incluyas saldos solicitados en devolución.");
        // The prior credit is taken from non-negative net VAT, so VatPayable never goes below
        // zero.
        return new(basis,bracket,isr,Math.Max(0m,isrFinal),Math.Max(0m,-isrFinal),netVat,Math.Max(0m,netVat)-input.PriorVatCreditToApply,Math.Max(0m,-netVat),input.PriorVatCreditToApply);
    }
}
