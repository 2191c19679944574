/*
 * Holds one saved monthly rental working paper with its figures, deduction method and rule
 * versions; the identity and predial link are optional extras.
 */
using ControlCfdiFiscal.Core;
using System;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Services;

public sealed record SavedRentalWorkingPaper(int FormatVersion,int Year,int Month,string Currency,decimal Income,decimal ActualDeductions,decimal WithheldIsr,RentalDeductionMethod Method,decimal? Predial,DateTimeOffset SavedUtc,string WorkingPaperVersion,string TaxRuleVersion,string TariffSourceSha256)
{
    /// <summary>
    /// Null Identity or PredialLink is left out of the written JSON rather than written as null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public RentalTaxpayerIdentity? Identity{get;init;}
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public RentalPredialLink? PredialLink{get;init;}
}
