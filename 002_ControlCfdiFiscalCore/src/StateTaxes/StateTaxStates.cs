/*
 * Holds a year of state-tax capture data: the accepted state names, the taxpayer's sites, and one
 * capture record per month with allocations, adjustments, payments and confirmations. Period
 * collections reference sites by Guid, while DeductionsConfirmed is keyed by state name, so
 * site-related queries must also consider other sites in the same state. MonthsWithSiteData
 * reports which months reference a site. DeleteSite removes a site and scrubs every per-month
 * reference to it. Period returns a month's record, creating it on first access.
 */
using System.Text.Json.Serialization;
namespace ControlCfdiFiscal.Core.StateTaxes;
/// <summary>
/// Names lists 32 entries; the ordinal comparison means case and accents must match exactly, so
/// "Michoacan" without the accent is rejected.
/// </summary>
public static class StateTaxStates { public static readonly string[] Names={"Aguascalientes","Baja California","Baja California Sur","Campeche","Chiapas","Chihuahua","Ciudad de México","Coahuila","Colima","Durango","Estado de México","Guanajuato","Guerrero","Hidalgo","Jalisco","Michoacán","Morelos","Nayarit","Nuevo León","Oaxaca","Puebla","Querétaro","Quintana Roo","San Luis Potosí","Sinaloa","Sonora","Tabasco","Tamaulipas","Tlaxcala","Veracruz","Yucatán","Zacatecas"}; public static bool Contains(string value)=>Names.Contains(value,StringComparer.Ordinal); }
public sealed class StateTaxSite { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } = ""; public string State { get; set; } = ""; public string Municipality { get; set; } = ""; }
public sealed class StateTaxAllocation { public string SourceKey { get; set; } = ""; public Guid SiteId { get; set; } public decimal? Amount { get; set; } public StateTaxTreatment Treatment { get; set; } public bool PaymentOrCollectionConfirmed { get; set; } public DateTime? TaxMomentDate { get; set; } public DateTime? PaidDate { get; set; } public DateTime? ExigibleDate { get; set; } public string EconomicEventId { get; set; } = ""; public string Channel { get; set; } = ""; public string LodgingType { get; set; } = ""; public string Responsible { get; set; } = ""; public bool TerritoryConfirmed { get; set; } public decimal? PlatformWithheld { get; set; } public bool PlatformRemittanceConfirmed { get; set; } public string PlatformEvidenceUuid { get; set; } = ""; public string Note { get; set; } = ""; }
/// <summary>
/// The Guid keys in IsnModes, SpecialRequests, IsnPayments, IshPayments and the No*Confirmed sets
/// are site Ids, while DeductionsConfirmed stores state names.
/// </summary>
public sealed class StateTaxPeriodCapture { public int Month { get; set; } public bool Included { get; set; } public Guid? SelectedSiteId { get; set; } public bool IsnSelected { get; set; } public bool IshSelected { get; set; } public decimal? IshFinalManual { get; set; } public string OwnerProfile { get; set; } = ""; public bool OwnLodgingActivity { get; set; } public Dictionary<Guid,string> IsnModes { get; set; } = []; public bool IsnCoverageConfirmed { get; set; } public bool IshCoverageConfirmed { get; set; } public HashSet<string> DeductionsConfirmed { get; set; } = []; public Dictionary<Guid,string> SpecialRequests { get; set; } = []; public List<StateTaxAllocation> Allocations { get; set; } = []; public Dictionary<Guid,decimal?> IsnPayments { get; set; } = []; public Dictionary<Guid,decimal?> IshPayments { get; set; } = []; public HashSet<Guid> NoPayrollConfirmed { get; set; } = []; public HashSet<Guid> NoLodgingConfirmed { get; set; } = []; public List<StateTaxAdjustment> Adjustments { get; set; } = []; }
public sealed class StateTaxAdjustment { public Guid Id { get; set; } = Guid.NewGuid(); public Guid SiteId { get; set; } public StateTaxKind Kind { get; set; } public decimal Amount { get; set; } public string OriginalEventId { get; set; } = ""; public string OriginalPeriod { get; set; } = ""; public string LodgingType { get; set; } = ""; public string Reason { get; set; } = ""; public string Evidence { get; set; } = ""; public bool TaxRestitutionConfirmed { get; set; } }
/// <summary>
/// JsonIgnore keeps LoadedFileSha256 out of System.Text.Json reading and writing, so it only lives
/// in memory.
/// </summary>
public sealed class StateTaxYearCapture { public int FormatVersion { get; set; } = 1; public string Rfc { get; set; } = ""; public int Year { get; set; } public List<StateTaxSite> Sites { get; set; } = []; public Dictionary<int,StateTaxPeriodCapture> Periods { get; set; } = []; [JsonIgnore] public string LoadedFileSha256 { get; set; } = "";
    /// <summary>
    /// Returns an empty array for an unknown id, and SingleOrDefault throws if two sites share the
    /// id. A state-keyed deduction confirmation counts only when this site is the sole one in its
    /// state. For example, with two Jalisco sites, a month holding only "Jalisco" in
    /// DeductionsConfirmed is not reported. Months come back sorted ascending.
    /// </summary>
    public int[] MonthsWithSiteData(Guid id){var s=Sites.SingleOrDefault(s=>s.Id==id);if(s==null)return [];var only=Sites.Count(x=>x.State==s.State)==1;return Periods.Where(x=>{var b=x.Value;return b.Allocations.Any(a=>a.SiteId==id)||b.Adjustments.Any(a=>a.SiteId==id)||b.IsnModes.ContainsKey(id)||b.SpecialRequests.ContainsKey(id)||b.IsnPayments.ContainsKey(id)||b.IshPayments.ContainsKey(id)||b.NoPayrollConfirmed.Contains(id)||b.NoLodgingConfirmed.Contains(id)||(only&&b.DeductionsConfirmed.Contains(s.State));}).Select(x=>x.Key).OrderBy(x=>x).ToArray();}
    /// <summary>
    /// Returns false without changes for an unknown id. The site is removed before computing last,
    /// so last is true only when no remaining site shares the state. Only then is that state's
    /// deduction confirmation cleared in every period.
    /// </summary>
    public bool DeleteSite(Guid id){var s=Sites.SingleOrDefault(s=>s.Id==id);if(s==null)return false;Sites.Remove(s);var last=!Sites.Any(x=>x.State==s.State);foreach(var b in Periods.Values){if(b.SelectedSiteId==id)b.SelectedSiteId=null;b.Allocations.RemoveAll(a=>a.SiteId==id);b.Adjustments.RemoveAll(a=>a.SiteId==id);b.IsnModes.Remove(id);b.SpecialRequests.Remove(id);b.IsnPayments.Remove(id);b.IshPayments.Remove(id);b.NoPayrollConfirmed.Remove(id);b.NoLodgingConfirmed.Remove(id);if(last)b.DeductionsConfirmed.Remove(s.State);}return true;}
    /// <summary>
    /// Rejects months outside 1–12. A missing month is created and stored, so even read-only
    /// callers add entries to Periods.
    /// </summary>
    public StateTaxPeriodCapture Period(int month){if(month<1||month>12)throw new ArgumentException("Mes estatal inválido.");return Periods.TryGetValue(month,out var p)?p:Periods[month]=new StateTaxPeriodCapture{Month=month};} }
