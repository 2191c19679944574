/*
 * Holds one year of preload data for a taxpayer: month captures keyed 1 to 12, adjustments, voids,
 * VAT credits, rental excess, carryforwards, source decisions and history. Period creates months
 * lazily, with every extra key set to "0" and marked as default, and the freshness check in
 * PreloadTextContracts depends on that shape. LoadedFileSha256 and VatOwnerKey are left out of
 * JSON.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

public sealed class PreloadSourceDecision
{
    public bool? Include { get; set; }
    public DateTime? PuePaymentDate { get; set; }
    public decimal? PueExchangeRate { get; set; }
    public string Uuid { get; set; } = "";
    public string Support { get; set; } = "";
}

public sealed class PreloadYearCapture
{
    public PreloadProfile Profile { get; set; }
    public int Year { get; set; }
    public int FormatVersion { get; set; } = 1;
    /// <summary>
    /// Empty by default; the year counts as acknowledged only when this equals
    /// PreloadTextContracts.Version.
    /// </summary>
    public string TextContractsVersion { get; set; } = "";
    public string Rfc { get; set; } = "";
    public Dictionary<int, PreloadPeriodCapture> Periods { get; set; } = new();
    public List<PreloadAdjustment> Adjustments { get; set; } = new();
    public List<PreloadAdjustmentVoid> Voids { get; set; } = new();
    public List<PreloadVatCredit> VatCredits { get; set; } = new();
    public List<PreloadRentalExcess> RentalExcess { get; set; } = new();
    public List<PreloadVatCreditLot> VatCreditLots { get; set; } = new();
    public List<PreloadRentalCarryforward> RentalCarryforwards { get; set; } = new();
    public List<PreloadSourceDecision> SourceDecisions { get; set; } = new();
    public List<PreloadCaptureEvent> History { get; set; } = new();
    // No se serializa: hash SHA-256 del archivo del que se cargó esta captura.
    [JsonIgnore]
    public string LoadedFileSha256 { get; set; } = "";

    [JsonIgnore]
    public string VatOwnerKey { get; set; } = "";

    public PreloadPeriodCapture Period(int month)
    {
        // Invalid months throw before Periods is touched, so no out-of-range key is ever stored.
        if (month is < 1 or > 12) throw new ArgumentException("Mes inválido.");
        if (!Periods.TryGetValue(month, out PreloadPeriodCapture? p))
        {
            p = new PreloadPeriodCapture { Month = month };
            // Listing each key in DefaultFields lets later code tell an untouched "0" from one
            // entered by the user.
            foreach (string k in PreloadCaptureWorkflow.ExtraKeys) { p.Fields[k] = "0"; p.DefaultFields.Add(k); }
            Periods[month] = p;
        }
        return p;
    }
}
