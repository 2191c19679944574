/*
 * Builds and extends rental preparation sessions on top of the general individual ledger. Create
 * validates the taxpayer and initializes the session. Append copies a session, imports more XML
 * into the copy and clears earlier reviews. Sources rebuilds the cash paper and adds a pending
 * decision for each newly seen issued payment.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;using System.Text.Json;using System.Collections.Concurrent;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core.Rental606;
public static class Rental606Workflow
{
    static readonly IReadOnlySet<string> Regimes=new HashSet<string>{"606","612","625"};
    public static Rental606Session Create(TaxpayerProfile p){var e=p.Validate();if(e!=null)throw new ArgumentException(e);if(p.Kind!=TaxpayerKind.PersonaFisica||p.Year is not (2025 or 2026))throw new ArgumentException("Preparación606: PF y ejercicio2025/2026 requeridos.");var s=new Rental606Session{Profile=new Rental606Profile{Taxpayer=p},Ledger=Pf612Determination.Create(new Dossier{Profile=p},Pf612Flavor.PersonaFisica),RuleVersion=Rental606Rules.Version};Rental606Determination.Initialize(s);return s;}
    public static Pf612Paper Sources(Rental606Preparation s)
    {
        // Reutiliza la misma extracción SAT de efectivo; sin segunda interpretación.
        if(s.ModuleKey!="PF-RENTAL-606"||s.Ledger.Dossier.Profile!=s.Profile.Taxpayer)throw new ArgumentException("Perfil/módulo documental distinto.");
        var paper=Pf612CashPaper.Build(s.Ledger,Regimes);
        // Rows that already have a decision are skipped, so repeated calls add nothing twice.
        // Single throws if the source UUID matches no dossier document, or matches several.
        foreach(var row in paper.Cash.Where(r=>r.Direction=="Emitido"&&!s.CashDecisions.Any(d=>d.CashEventKey==r.Key)))
            s.CashDecisions.Add(new Rental606CashDecision{CashEventKey=row.Key,InvoiceUuid=row.InvoiceUuid,RepUuid=row.Source.StartsWith("REP")?row.SourceUuid:"",SourceSha256=s.Ledger.Dossier.Documents.Single(d=>d.Document.Uuid==row.SourceUuid).Sha256});
        return paper;
    }
    static readonly JsonSerializerOptions Options=new(){ IgnoreReadOnlyProperties=true };
    public static Rental606Session Append(Rental606Session original,IEnumerable<string> paths,System.Threading.CancellationToken cancellation=default,Action<int>? progress=null)
    {
        // The JSON round trip makes an independent copy, so a cancelled or failed import leaves
        // the original untouched. Read-only properties are not carried over.
        var next=JsonSerializer.Deserialize<Rental606Session>(JsonSerializer.Serialize(original,Options),Options)??throw new InvalidOperationException("No se conservó preparación606.");
        var imported=new XmlBatchImporter().Visit(paths,(file,bytes)=>new ImportService().Import(next.Ledger.Dossier,file,bytes,"Arrendamiento606: selección local"),outcome=>next.Ledger.Dossier.Outcomes.Add(outcome),cancellation,progress);
        if(imported.WasCancelled)throw new OperationCanceledException(cancellation);
        cancellation.ThrowIfCancellationRequested();
        // New documents can change earlier figures, so the ledger and every review flag are reset
        // before decisions are regenerated.
        Pf612Determination.Invalidate(next.Ledger);next.Profile.Reviewed=false;next.Profile.CoverageVatMonthReviewed=next.Profile.CoverageIsrPeriodReviewed=null;
        foreach(var d in next.CashDecisions)d.VatUseReviewed=d.IsrReviewed=d.CashReviewed=null;
        Sources(next);cancellation.ThrowIfCancellationRequested();return next;
    }
}
