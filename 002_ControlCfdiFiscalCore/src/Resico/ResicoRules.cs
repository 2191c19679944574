/*
 * Pure arithmetic and message rules for the tax regime, parameterised by flavor and year. Pf
 * applies a tiered rate to a basis and offsets withholding. Pm computes a thirty-percent tax after
 * loss carry-forward and prior payments. PayPesos rounds a payment to whole pesos. FirstPfCrossing
 * and LimitMessage together detect and describe passing the annual income ceilings. Negative
 * inputs are rejected with ArgumentException instead of producing a loss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ControlCfdiFiscal.Core.Resico;

public sealed record ResicoPfArithmetic(decimal Basis,decimal Rate,decimal Caused,decimal AppliedWithholding,decimal Payable,decimal ExcessWithholding);
public sealed record ResicoPmArithmetic(decimal Income,decimal Deductions,decimal Ptu,decimal Utility,decimal LossApplied,decimal TaxBasis,decimal Caused,decimal PreviousActualPayments,decimal Article54Withholding,decimal Payable);
public static class ResicoRules {
    public const string Lisr="https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf";
    public const string Liva="https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf";
    public const string Rmf2026="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf";
    public const string Rmf2025="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/compiladas/Compilado_6a_Modificacion_RMF2025-17122025.pdf";
    public const string RmfChange="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/2aRM_RMF2026_01102026.pdf";
    /// <summary>
    /// Only 2025 and 2026 with a defined flavor yield a version string. Otherwise the message
    /// depends on which check failed: a valid year with a bad flavor gets the flavor message, while
    /// any other year gets the pending-table message.
    /// </summary>
    public static string Version(int year,ResicoFlavor flavor)=>year is not (2025 or 2026) || !Enum.IsDefined(flavor)?throw new ArgumentException(year is 2025 or 2026 ? "RESICO ordinario: tipo de contribuyente no válido." : FiscalYearTables.PendingMessage(year)):$"RESICO-{(flavor==ResicoFlavor.PersonaFisica?"PF":"PM")}-{year}-1 / LISR01-04-2024 / RMF{year} / revisión05-10-2026";
    /// <summary>
    /// The rate is picked from the first tier whose bound the basis does not exceed, and a zero
    /// basis gives a zero rate. Example: basis 30000 takes 0.011, so 330 is caused. With 500
    /// withheld, 330 is applied, 0 is payable and 170 is reported as excess.
    /// </summary>
    public static ResicoPfArithmetic Pf(decimal basis,decimal sufferedWithholding){ if(basis<0 || sufferedWithholding<0) throw new ArgumentException("Base negativa o retención negativa: revisión especial, sin pérdida automática.");decimal rate=basis==0?0:basis<=25000?0.01m:basis<=50000?0.011m:basis<=83333.33m?0.015m:basis<=208333.33m?0.02m:0.025m;decimal caused=basis*rate,applied=Math.Min(caused,sufferedWithholding);return new(basis,rate,caused,applied,caused-applied,sufferedWithholding-applied);} 
    /// <summary>
    /// Loss is applied only up to positive utility. Example: income 100, deductions 40, PTU 10
    /// gives utility 50; a prior loss of 70 applies 50, taxable 0, caused 0. Payable is floored at
    /// zero, so excess prior payments never go negative.
    /// </summary>
    public static ResicoPmArithmetic Pm(decimal income,decimal deductions,decimal ptu,decimal updatedPriorLoss,decimal previousActualPayments,decimal article54Withholding){ if(new[]{income,deductions,ptu,updatedPriorLoss,previousActualPayments,article54Withholding}.Any(v=>v<0)) throw new ArgumentException("Antecedentes/deducciones negativos requieren revisión especial.");decimal utility=income-deductions-ptu,applied=Math.Min(Math.Max(utility,0),updatedPriorLoss),taxable=Math.Max(0,utility-applied),caused=taxable*0.30m;return new(income,deductions,ptu,utility,applied,taxable,caused,previousActualPayments,article54Withholding,Math.Max(0,caused-previousActualPayments-article54Withholding));}
    /// <summary>
    /// The fraction is rounded to cents first and then compared. For 10.505 it becomes 0.51, giving
    /// 11; for 10.504 it becomes 0.50, giving 10.
    /// </summary>
    public static decimal PayPesos(decimal reviewedPayment){ if(reviewedPayment<0)throw new ArgumentException("Pago negativo pendiente de revisión."); decimal truncated=Math.Floor(reviewedPayment);return Math.Round(reviewedPayment-truncated,2,MidpointRounding.AwayFromZero)<=.50m?truncated:truncated+1;}
    /// <summary>
    /// Months are summed in ascending order, and the first month whose running total exceeds
    /// 3500000 is returned; null means the total never passed it. Entries for a repeated month each
    /// add to the total.
    /// </summary>
    public static int? FirstPfCrossing(IEnumerable<(int month,decimal amount)> monthly){decimal total=0;foreach(var r in monthly.OrderBy(r=>r.month)){total+=r.amount;if(total>3500000m)return r.month;}return null;}
    /// <summary>
    /// Persona moral is checked only against 35000000 on the total. Persona física uses 3500000,
    /// and when it is exceeded the message names the crossing month and the month after it, or says
    /// the month is still undetermined when crossingMonth is null.
    /// </summary>
    public static string LimitMessage(ResicoFlavor flavor,decimal total,int year,int? crossingMonth)=>flavor==ResicoFlavor.PersonaMoral?(total>35000000m?$"Rebase35M: revisar salida en ejercicio{year+1}; el provisional actual no cambia automáticamente.":"Sin rebase35M observado; elegibilidad y cobertura requieren revisión."):(total<=3500000m?"Sin rebase3.5M observado; salarios/intereses y cobertura deben revisarse.":crossingMonth is null?"Rebase3.5M: falta determinar mes para revisar salida siguiente.":$"Rebase3.5M en mes{crossingMonth.Value}: revisar salida desde mes{crossingMonth.Value+1}; no migración automática a PF general.");
}
