/*
 * Computes a monthly progressive tariff result from bracket rows held in the embedded JSON
 * resource "Pf612.Tariffs". Each result is a fixed amount plus a percentage of the excess over the
 * bracket's lower bound, minus withholding and earlier payments. The resource is parsed once, when
 * the class is first used, and every lookup reads that shared document. The mutable classes hold a
 * user's review answers, and Pf612Workflow builds a working session from imported XML files.
 * Append works on a JSON copy of a session and marks that session's reviews invalid.
 */
namespace ControlCfdiFiscal.Core.PfGeneral;
using System.IO.Compression;
using System.Text.Json;

public sealed record Pf612Bracket(decimal Lower, decimal? Upper, decimal Fixed, decimal Percent);
public sealed record Pf612Arithmetic(decimal Income, decimal Deductions, decimal Ptu, decimal Utility, decimal OpeningLoss, decimal LossApplied, decimal RawBasis, decimal TariffBasis, Pf612Bracket Bracket, decimal Caused, decimal Withholding, decimal PreviousActual, decimal Payable, decimal ExcessCredits);
public static class Pf612Rules
{
    public const string Lisr="https://www.diputados.gob.mx/LeyesBiblio/pdf/LISR.pdf";public const string Liva="https://www.diputados.gob.mx/LeyesBiblio/pdf/LIVA.pdf";
    public const string Rmf2025="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2025/rmf/compiladas/Compilado_6a_Modificacion_RMF2025-17122025.pdf";
    public const string Rmf2026="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/RMF_2026-DOF-28122025.pdf";
    public const string RmfChange="https://www.sat.gob.mx/minisitio/NormatividadRMFyRGCE/documentos2026/rmf/rmf/2aRM_RMF2026_01102026.pdf";
    public const string TariffVersion="PF612-Anexo8-2025-2026-publicado-v1";
    /// <summary>
    /// This runs from a static field initializer, so a missing resource surfaces as a
    /// type-initialization failure on first use of Pf612Rules.
    /// </summary>
    static JsonDocument Load()
    {
        using var stream=typeof(Pf612Rules).Assembly.GetManifestResourceStream("Pf612.Tariffs")??throw new InvalidOperationException("Recurso de tarifas ausente.");return JsonDocument.Parse(stream);
    }
    static readonly JsonDocument Resource=Load();
    /// <summary>
    /// Years are stored as strings in the JSON. Single throws unless exactly one source entry
    /// matches the year.
    /// </summary>
    public static string Source(int year) => Resource.RootElement.GetProperty("sources").EnumerateArray().Single(s=>s.GetProperty("year").GetString()==year.ToString()).GetProperty("url").GetString()!;
    public static string SourceHash(int year) => Resource.RootElement.GetProperty("sources").EnumerateArray().Single(s=>s.GetProperty("year").GetString()==year.ToString()).GetProperty("pdfSha256").GetString()!;
    public static string Version(int year,Pf612Flavor flavor){
        // Years outside 2025–2026 get the message from FiscalYearTables.PendingMessage, and only
        // the persona física flavor is accepted.
        if(year is<2025 or >2026||flavor!=Pf612Flavor.PersonaFisica)throw new ArgumentException(year is<2025 or >2026?FiscalYearTables.PendingMessage(year):"PF612: sólo persona física.");
        return $"PF612-{year}-1 / {TariffVersion} / PDF-SHA256:{SourceHash(year)}";
    }
    public static IReadOnlyList<Pf612Bracket> Tariff(int year,int month){
        if(year is not 2025 and not 2026||month is<1 or >12)throw new ArgumentException("Tarifa PF612 fuera alcance.");
        // Amounts are stored as JSON strings and parsed with the invariant culture, so the decimal
        // separator is always a period.
        static decimal D(JsonElement e,string k)=>decimal.Parse(e.GetProperty(k).GetString()!,System.Globalization.CultureInfo.InvariantCulture);
        // Month is compared as an unpadded string such as "1", not "01". Rows keep their resource
        // order, and an unmatched month yields an empty list.
        return Resource.RootElement.GetProperty("rows").EnumerateArray().Where(e=>e.GetProperty("year").GetString()==year.ToString()&&e.GetProperty("month").GetString()==month.ToString())
            .Select(e=>new Pf612Bracket(D(e,"lower"),e.GetProperty("upper").ValueKind==JsonValueKind.Null?null:D(e,"upper"),D(e,"fixed"),D(e,"percent"))).ToArray();
    }
    public static Pf612Arithmetic Calculate(int year,int month,decimal income,decimal deductions,decimal ptu,decimal openingLoss,decimal withheld,decimal previous){
        // Any negative input is rejected before any arithmetic runs.
        if(new[]{income,deductions,ptu,openingLoss,withheld,previous}.Any(x=>x<0))throw new ArgumentException("Importes negativos requieren revisión especial.");
        if(month==1&&previous!=0)throw new ArgumentException("Enero no admite pagos anteriores del mismo ejercicio.");
        // For income 100, deductions 30 and PTU 0, utility is 70. An opening loss of 100 then
        // applies only 70, leaving a raw basis of 0. A negative utility applies no loss at all.
        // The basis is rounded to cents, away from zero.
        var utility=income-deductions-ptu;var applied=Math.Min(openingLoss,Math.Max(0,utility));var raw=Math.Max(0,utility-applied);var basis=decimal.Round(raw,2,MidpointRounding.AwayFromZero);
        // A nonzero basis must fall in exactly one bracket, with both bounds inclusive, or Single
        // throws. For example, Lower 1000, Fixed 50, Percent 10 and basis 1500 give 50 + 500 × 10
        // / 100 = 100.
        var bracket=basis==0?null:Tariff(year,month).Single(t=>basis>=t.Lower&&(t.Upper is null||basis<=t.Upper.Value));var caused=bracket is null?0:bracket.Fixed+(basis-bracket.Lower)*bracket.Percent/100m;
        // A negative balance moves to ExcessCredits. Caused 100, withheld 80 and previous 50 give
        // Payable 0 and ExcessCredits 30. Bracket is null when the basis is zero.
        var payable=caused-withheld-previous;return new(income,deductions,ptu,utility,openingLoss,applied,raw,basis,bracket!,caused,withheld,previous,Math.Max(0,payable),Math.Max(0,-payable));
    }
    /// <summary>
    /// Rounding to payable pesos is delegated to ResicoRules.PayPesos.
    /// </summary>
    public static decimal PayPesos(decimal amount)=>ControlCfdiFiscal.Core.Resico.ResicoRules.PayPesos(amount);
}
public sealed class Pf612Question{public string Code{get;set;}="";public string Question{get;set;}="";public string Evidence{get;set;}="";public bool? Confirmed{get;set;}}
public sealed class Pf612ObligationChoice{public string Code{get;set;}="";public string Name{get;set;}="";public bool? Applies{get;set;}public string Reason{get;set;}="";}
/// <summary>
/// The classification strings start as "Pendiente" until a reviewer sets them.
/// </summary>
public sealed class Pf612MovementDecision
{
    public string Key{get;set;}="";public string InvoiceUuid{get;set;}="";public string SourceUuid{get;set;}="";public string ActivityLabel{get;set;}="";
    public string TransactionType{get;set;}="Pendiente";public string CounterpartyKind{get;set;}="Pendiente";public string Nature{get;set;}="Pendiente";public decimal? NetBasisOverride{get;set;}
    public bool CashReviewed{get;set;}public bool IsrReviewed{get;set;}public bool VatReviewed{get;set;}public string Reason{get;set;}="";
}
public sealed class Pf612NoteDecision
{
    public string Uuid{get;set;}="";public string InvoiceUuid{get;set;}="";public string Treatment{get;set;}="Pendiente";public bool PriorIncomeRecognized{get;set;}
    public bool NeverCollectedBalance{get;set;}public bool NotAlreadyNetted{get;set;}public string Period{get;set;}="";public string Reason{get;set;}="";public bool Reviewed{get;set;}
}
public sealed class Pf612InvestmentAllocation
{
    public string AssetUuid{get;set;}="";public string Period{get;set;}="";public string Criterion{get;set;}="";public decimal? FiscalDeduction{get;set;}public bool Reviewed{get;set;}
}
public static class Pf612Workflow
{
    public static Pf612WorkingSession Load(TaxpayerProfile profile,Pf612Flavor flavor,IEnumerable<string> paths,CancellationToken cancellation=default,Action<int>? progress=null)
    {
        // The taxpayer and flavor context is validated before any file is read.
        new Pf612ModuleContext(profile,flavor).Validate();
        var dossier=new Dossier{Profile=profile};var report=new XmlBatchImporter().Import(dossier,paths,"PF612 local: selección de usuario",cancellation,progress);
        // A cancelled import becomes an exception, so no partially loaded session is returned.
        if(report.WasCancelled)
            throw new OperationCanceledException();
        return Pf612Determination.Create(dossier,flavor);
    }
    public static Pf612WorkingSession Append(Pf612WorkingSession original,IEnumerable<string> paths,CancellationToken cancellation=default,Action<int>? progress=null)
    {
        // Round-tripping through JSON gives an independent copy, so the caller's session is
        // untouched if the import throws or is cancelled. Read-only properties are skipped because
        // they cannot be set back.
        var session=JsonSerializer.Deserialize<Pf612WorkingSession>(JsonSerializer.Serialize(original,new JsonSerializerOptions{IgnoreReadOnlyProperties=true}))
            ?? throw new InvalidOperationException("No se pudo preservar la sesión.");var report=new XmlBatchImporter().Import(session.Dossier,paths,"PF612 local: incorporación al mismo contexto",cancellation,progress);
        if(report.WasCancelled)
            throw new OperationCanceledException();
        // Reviews are invalidated before rebasing. A UTC history entry in round-trip format
        // records that captured data was kept.
        Pf612Determination.Invalidate(session);Pf612Determination.Rebase(session);session.History.Add($"{DateTimeOffset.UtcNow:O} Fuentes incorporadas; capturas preservadas, revisión invalidada.");
        // A cancellation requested during post-processing still discards the new session.
        cancellation.ThrowIfCancellationRequested();
        return session;
    }
}
