/*
 * Keeps an append-only ledger of user-proposed fiscal treatments for confirmed
 * invoice/payment-receipt links in a dossier; proposals are never edited or removed. Instead,
 * separate void and invalidation lists record later changes. Add checks the caller's item against
 * a freshly built documentary cash-flow summary and stores the hashes of the link, invoice and
 * receipt at that moment. Views then derives each proposal's state in a fixed order: voided, then
 * recorded invalidation, then a live comparison with current evidence. Refresh turns newly
 * detected changes into stored invalidations, and Validate re-checks the whole ledger against
 * decisions and manual payments.
 */
using System.Globalization;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>Ledger aditivo de clasificación fiscal PROPUESTA por vínculo PUE/PPD; no aprueba ni calcula.</summary>
public static class FiscalProposalLedger
{
public const string Regime = "PF_GENERAL_2026"; public const int MaxEntries = 10000;
public static FiscalProposal Add(Dossier dossier, DocumentaryCashFlowItem expected, ProposedFiscalTreatment treatment, string reason, string actor)
{ Validate(dossier); ArgumentNullException.ThrowIfNull(expected); Text(reason,500); Text(actor,128);
 // Only natural-person profiles for the single supported year are accepted, and the same
 // restriction is enforced again in Validate for stored proposals.
 if (dossier.Profile.Kind!=TaxpayerKind.PersonaFisica || dossier.Profile.Year!=2026) throw new ArgumentException("Propuestas limitadas a PF general 2026; no determina elegibilidad ni admite otros regímenes.");
 if (dossier.FiscalProposals.Count>=MaxEntries) throw new ArgumentException("Límite de propuestas alcanzado.");
 // The caller's item must still equal the item rebuilt now for the same decision, so a selection
 // made before the evidence changed is rejected rather than recorded against stale data;
 // SingleOrDefault also throws if two items share a decision id.
 var current=DocumentaryCashFlowSummary.Build(dossier).Items.SingleOrDefault(x=>x.DecisionId==expected.DecisionId); if(current==null || current!=expected) throw new ArgumentException("Cambió la evidencia. Actualiza la selección antes de proponer.");
 // Direction comes from the current item, so treatments that contradict a collection or a payment
 // are refused here.
 CheckTreatment(treatment,current.Direction);
 // Se respeta la propuesta anulada para poder registrar una nueva.
 var voided=dossier.FiscalProposalVoids.Select(x=>x.ProposalId).ToHashSet();
 // Only voided proposals are excluded, so an invalidated proposal still blocks a new one until it
 // is voided. For a link with active IngresoIsr, adding IvaTrasladado is allowed, adding
 // IngresoIsr again is not, and adding NoIncluir is not, because NoIncluir cannot coexist with any
 // other active treatment.
 if(dossier.FiscalProposals.Any(x=>!voided.Contains(x.Id)&&x.Source.DecisionId==current.DecisionId&&(x.Treatment==treatment||x.Treatment==ProposedFiscalTreatment.NoIncluir||treatment==ProposedFiscalTreatment.NoIncluir))) throw new ArgumentException("Ya existe una propuesta activa equivalente o incompatible, incluso si cambió su evidencia. Anúlala con motivo antes de reemplazarla.");
 // Single throws if the decision or the invoice document is missing or duplicated.
 var d=dossier.ManualRepDecisions.Single(x=>x.Id==current.DecisionId); var doc=dossier.Documents.Single(x=>Same(x.Document.Uuid,current.InvoiceUuid));
 // The new record must not predate the link it depends on; Validate rejects that order later too.
 var recorded=DateTimeOffset.UtcNow; if(recorded<d.RecordedUtc) throw new ArgumentException("Comprueba el reloj del equipo; es anterior al vínculo.");
 // The context, invoice and receipt hashes captured here are what Views and Validate later compare
 // to detect changed evidence.
 var e=new FiscalProposal(Guid.NewGuid(),Regime,dossier.Profile,current,d.ContextSha256,doc.Sha256,d.RepSha256,treatment,reason.Trim(),actor.Trim(),recorded);
 // Raising FormatVersion to at least 5 matches Validate, which rejects any proposal, void or
 // invalidation records in a dossier below version 5.
 dossier.FiscalProposals.Add(e); dossier.FormatVersion=Math.Max(5,dossier.FormatVersion); dossier.Log("Proponer clasificación fiscal",e.Id.ToString(),"Pendiente de revisión normativa y fiscal. No habilita bases ni impuestos.",actor.Trim());return e;
}
/// <summary>
/// Voiding adds a separate record and keeps the original proposal. A second void of the same id is
/// rejected, and the IVA allocation ledger is refreshed afterwards so allocations depending on the
/// proposal are re-evaluated.
/// </summary>
public static void Void(Dossier dossier, Guid id, string reason, string actor)
{ Validate(dossier); Text(reason,500); Text(actor,128); var e=dossier.FiscalProposals.SingleOrDefault(x=>x.Id==id)??throw new ArgumentException("Propuesta inexistente."); if(dossier.FiscalProposalVoids.Any(x=>x.ProposalId==id)) throw new ArgumentException("Propuesta ya anulada."); var r=DateTimeOffset.UtcNow; if(r<e.RecordedUtc)throw new ArgumentException("Comprueba el reloj del equipo.");
  dossier.FiscalProposalVoids.Add(new FiscalProposalVoid(id,reason.Trim(),actor.Trim(),r));dossier.Log("Anular propuesta fiscal",id.ToString(),"Original conservado. Motivo: "+reason.Trim(),actor.Trim()); IvaAllocationLedger.Refresh(dossier,actor); }
public static IReadOnlyList<FiscalProposalView> Views(Dossier dossier)
{
 // ToDictionary throws if the summary has two items with the same decision id.
 Validate(dossier); if(dossier.FiscalProposals.Count==0)return Array.Empty<FiscalProposalView>(); var current=DocumentaryCashFlowSummary.Build(dossier).Items.ToDictionary(x=>x.DecisionId);
 var decisions=dossier.ManualRepDecisions.ToDictionary(x=>x.Id);
 // A void takes precedence over an invalidation, which takes precedence over the live check. Once
 // invalidated, a proposal stays EvidenciaCambiada even if the evidence later returns to its
 // earlier values.
 return dossier.FiscalProposals.Select(p=>{var v=dossier.FiscalProposalVoids.FirstOrDefault(x=>x.ProposalId==p.Id);if(v!=null)return new FiscalProposalView(p,FiscalProposalState.Anulada,v.Reason);var inv=dossier.FiscalProposalInvalidations.FirstOrDefault(x=>x.ProposalId==p.Id);if(inv!=null)return new FiscalProposalView(p,FiscalProposalState.EvidenciaCambiada,inv.Reason);if(p.SourceProfile!=dossier.Profile||!current.TryGetValue(p.Source.DecisionId,out var c)||c!=p.Source||!Same(decisions[c.DecisionId].ContextSha256,p.SourceContextSha256))return new FiscalProposalView(p,FiscalProposalState.EvidenciaCambiada,"Cambió el vínculo, evidencia, revisión, estatus SAT o perfil. Anula y vuelve a proponer; no se reactiva automáticamente.");return new FiscalProposalView(p,FiscalProposalState.PendienteDeRevisionFiscal,"Propuesta del usuario, sin validación normativa ni aprobación fiscal. Importe bruto observado, NO base ni impuesto.");}).ToArray();
}
/// <summary>
/// Each changed proposal gets at most one invalidation, with the Views detail as its reason. With
/// no proposals it returns before refreshing the IVA allocation ledger.
/// </summary>
public static void Refresh(Dossier dossier,string actor){ if(dossier.FiscalProposals.Count==0)return; foreach(var v in Views(dossier)) if(v.State==FiscalProposalState.EvidenciaCambiada&&!dossier.FiscalProposalInvalidations.Any(x=>x.ProposalId==v.Proposal.Id)){var recorded=DateTimeOffset.UtcNow;if(recorded<v.Proposal.RecordedUtc)throw new ArgumentException("Comprueba el reloj del equipo antes de registrar el cambio de evidencia.");dossier.FiscalProposalInvalidations.Add(new FiscalProposalInvalidation(v.Proposal.Id,v.Detail,recorded));dossier.Log("Propuesta fiscal requiere nueva evidencia",v.Proposal.Id.ToString(),v.Detail,actor);} IvaAllocationLedger.Refresh(dossier,actor);}
public static void Validate(Dossier dossier)
{
 // Runs the decision ledger's own validation first, then bounds each list at MaxEntries.
 ManualRepDecisionLedger.Validate(dossier); if(dossier.FiscalProposals==null||dossier.FiscalProposalVoids==null||dossier.FiscalProposalInvalidations==null||dossier.FiscalProposals.Count>MaxEntries||dossier.FiscalProposalVoids.Count>MaxEntries||dossier.FiscalProposalInvalidations.Count>MaxEntries||(dossier.FiscalProposals.Count+dossier.FiscalProposalVoids.Count+dossier.FiscalProposalInvalidations.Count>0&&dossier.FormatVersion<5))throw new ArgumentException("Formato o tamaño del registro de propuestas incompatible.");
 // d is reused by the TryGetValue inside the check below, so the final RecordedUtc comparison uses
 // the decision for the current proposal.
 var decisions=dossier.ManualRepDecisions.ToDictionary(x=>x.Id);var ids=new Dictionary<Guid,FiscalProposal>();var payments=dossier.ManualPayments.ToDictionary(x=>x.Id);ManualRepDecision d=null!;
 // Each proposal must match its decision and the manual payment keyed by the decision's evidence
 // id, and the payment's XML hash must equal the proposal's invoice hash. The amount must be
 // positive with at most two decimals: 100.005 rounds to a different value and is rejected. The
 // payment date must be a bare date inside the profile period.
 foreach(var p in dossier.FiscalProposals){var invalid=p==null||p.Id==Guid.Empty||!ids.TryAdd(p.Id,p)||p.Regime!=Regime||p.SourceProfile==null||p.SourceProfile.Validate()!=null||p.SourceProfile.Kind!=TaxpayerKind.PersonaFisica||p.SourceProfile.Year!=2026||p.Source==null||!decisions.TryGetValue(p.Source.DecisionId,out d)||p.Source.EvidenceId!=d.EvidenceId||!payments.TryGetValue(p.Source.EvidenceId,out var pay)||!Same(p.InvoiceSha256,pay.XmlSha256)||p.Source.PaymentDate!=pay.PaymentDate||p.Source.Currency!=pay.Currency||p.Source.Amount!=pay.Amount||!Same(p.Source.RepUuid,d.RepUuid)||!Same(p.Source.InvoiceUuid,d.InvoiceUuid)||p.Source.PaymentNumber!=d.PaymentNumber||p.Source.Installment!=d.Installment||!Hash(p.SourceContextSha256)||!Same(p.SourceContextSha256,d.ContextSha256)||!Hash(p.InvoiceSha256)||!Hash(p.RepSha256)||!Same(p.RepSha256,d.RepSha256);if(invalid||p!.Source.Currency!="MXN"&&p.Source.Currency!="USD"&&p.Source.Currency!="EUR"||p.Source.Amount<=0||p.Source.Amount>999999999999999999m||decimal.Round(p.Source.Amount,2)!=p.Source.Amount||!p.SourceProfile.Contains(p.Source.PaymentDate)||p.Source.PaymentDate.Kind!=DateTimeKind.Unspecified||p.Source.PaymentDate.TimeOfDay!=TimeSpan.Zero||!Time(p.RecordedUtc)||p.RecordedUtc<d.RecordedUtc)throw new ArgumentException("Identidad, contexto o fecha de propuesta inconsistentes.");CheckTreatment(p.Treatment,p.Source.Direction);Text(p.Reason,500);Text(p.Actor,128);}
 // A void must be unique per proposal, point to an existing one and not be earlier than it.
 var voided=new HashSet<Guid>();foreach(var v in dossier.FiscalProposalVoids){if(v==null||!voided.Add(v.ProposalId)||!ids.TryGetValue(v.ProposalId,out var vp)||!Time(v.RecordedUtc)||v.RecordedUtc<vp.RecordedUtc)throw new ArgumentException("Anulación de propuesta inconsistente.");Text(v.Reason,500);Text(v.Actor,128);}
 // Invalidations follow the same uniqueness, reference and time-order rules, but they have no
 // actor.
 var invalidated=new HashSet<Guid>();foreach(var v in dossier.FiscalProposalInvalidations){if(v==null||!invalidated.Add(v.ProposalId)||!ids.TryGetValue(v.ProposalId,out var ip)||!Time(v.RecordedUtc)||v.RecordedUtc<ip.RecordedUtc)throw new ArgumentException("Invalidación de propuesta inconsistente.");Text(v.Reason,500);}
 // Distintos tratamientos del mismo vínculo pueden convivir; los duplicados/incompatibles no.
 foreach(var g in dossier.FiscalProposals.Where(x=>!voided.Contains(x.Id)).GroupBy(x=>x.Source.DecisionId)) if(g.GroupBy(x=>x.Treatment).Any(x=>x.Count()>1)||(g.Count()>1&&g.Any(x=>x.Treatment==ProposedFiscalTreatment.NoIncluir)))throw new ArgumentException("Propuestas activas duplicadas o incompatibles.");
}
public static string Describe(Dossier dossier)
{
 // Each proposal contributes its state, source link, reason and actor lines, followed by its
 // review requirements.
 var b=new StringBuilder("PROPUESTAS FISCALES · SIN APROBACIÓN NI TRANSFERENCIA A CÁLCULO\n");
 foreach(var v in Views(dossier)){var p=v.Proposal;b.AppendLine($"Propuesta {p.Id} · {v.State} · {p.Regime} · {p.Treatment}");b.AppendLine($"Vínculo {p.Source.DecisionId} · factura {p.Source.InvoiceUuid} · {p.Source.PaymentDate:yyyy-MM-dd} · observado bruto {p.Source.Amount.ToString(CultureInfo.InvariantCulture)} {p.Source.Currency}");b.AppendLine($"Motivo: {p.Reason} · Registró {p.Actor} · UTC {p.RecordedUtc:O}. {v.Detail}");b.AppendLine(FiscalReviewRequirements.Describe(v));}
 // With no proposals, Views returns an empty list and only the header and this line are produced.
 if(dossier.FiscalProposals.Count==0)b.AppendLine("Sin propuestas registradas."); return b.ToString();
}
/// <summary>
/// Collections (Cobro) cannot take a deduction or creditable VAT, and payments (Pago) cannot take
/// ISR income or transferred VAT. NoIncluir and IvaRetenido pass for both directions, and any other
/// direction text is rejected.
/// </summary>
static void CheckTreatment(ProposedFiscalTreatment treatment,string direction){ if(!Enum.IsDefined(treatment)||direction is not ("Cobro" or "Pago")||direction=="Cobro"&&treatment is (ProposedFiscalTreatment.DeduccionIsr or ProposedFiscalTreatment.IvaAcreditable)||direction=="Pago"&&treatment is (ProposedFiscalTreatment.IngresoIsr or ProposedFiscalTreatment.IvaTrasladado))throw new ArgumentException("Tratamiento propuesto incompatible con la dirección del movimiento.");}
/// <summary>
/// Same ignores case when comparing hashes and UUIDs. Hash accepts exactly 64 hex characters, the
/// hex length of SHA-256. Time requires a non-default value with zero offset. Text rejects blank,
/// overlong or control-character input, including line breaks.
/// </summary>
static bool Same(string? a,string? b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);static bool Hash(string? v)=>v!=null&&v.Length==64&&v.All(Uri.IsHexDigit);static bool Time(DateTimeOffset v)=>v!=default&&v.Offset==TimeSpan.Zero;static void Text(string? v,int max){if(string.IsNullOrWhiteSpace(v)||v!.Length>max||v.Any(char.IsControl))throw new ArgumentException("Motivo o responsable inválido; usa una línea y respeta el límite.");}
}
