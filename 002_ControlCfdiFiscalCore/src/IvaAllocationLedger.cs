/*
 * Keeps an append-only ledger in the dossier. Each record reserves part of an invoice concept's
 * and a REP DR row's base and tax for one fiscal proposal. Add, Void and Refresh lock the dossier,
 * validate it, and only append records, voids or invalidations. Views derives each record's state
 * from those entries and from SHA-256 digests of the re-prepared proposal context.
 * CheckReservations enforces accumulated limits both when writing and in Validate, and Describe
 * renders the views as text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json; using System.Threading;
namespace ControlCfdiFiscal.Core;
public static class IvaAllocationLedger {
 /// <summary>
 /// MaxEntries caps each of the three lists and doubles as the maximum length for reason, path,
 /// criterion and basis texts. MaxTotalRows caps lines and candidates summed over all records.
 /// </summary>
 public const string Version="IVA_LEDGER_1"; public const int MaxEntries=1000; public const int MaxTotalRows=10000;
 /// <summary>
 /// The clock check rejects a time earlier than the proposal or any existing record, so recorded
 /// times never run backwards. Reservations are checked over non-voided records plus the new one,
 /// so an invalidated record still blocks a second allocation for the same proposal. The record is
 /// appended, and FormatVersion raised to at least 7, only after every check passes; Validate
 /// requires version 7 once any IVA entry exists.
 /// </summary>
 public static IvaAllocationRecord Add(Dossier dossier,IvaAllocationContext expected,IEnumerable<IvaAllocationLine> lines,string actor){lock(dossier){Validate(dossier);Text(actor,128);var p=IvaAllocationPreparation.Preview(dossier,expected,lines);if(dossier.IvaAllocations.Count>=MaxEntries||dossier.IvaAllocations.Sum(x=>x.Lines.Count)+p.Lines.Count>MaxTotalRows||dossier.IvaAllocations.Sum(x=>x.Source.Candidates.Count)+p.Source.Candidates.Count>MaxTotalRows)throw new ArgumentException("Límite local de asignaciones/historial alcanzado.");var now=DateTimeOffset.UtcNow;var proposal=dossier.FiscalProposals.Single(x=>x.Id==expected.ProposalId);if(now<proposal.RecordedUtc||dossier.IvaAllocations.Any(x=>now<x.RecordedUtc))throw new ArgumentException("Comprueba el reloj antes de registrar la asignación.");var r=new IvaAllocationRecord(Guid.NewGuid(),Version,p.Source,p.Lines,Fingerprint(p.Source,p.Lines),actor.Trim(),now);CheckReservations(Active(dossier).Append(r));dossier.IvaAllocations.Add(r);dossier.FormatVersion=Math.Max(7,dossier.FormatVersion);dossier.Log("Registrar asignación IVA pendiente",r.Id.ToString(),"Reserva sólo en este expediente; no aprueba bases, procedencia ni cálculo.",actor.Trim());return r;}}
 /// <summary>
 /// Throws on an unknown id, on a second void, or when the clock reads earlier than the record. The
 /// record itself is kept; because Active skips voided records, its amounts stop counting toward
 /// reservations.
 /// </summary>
 public static void Void(Dossier dossier,Guid id,string reason,string actor){lock(dossier){Validate(dossier);Text(reason,MaxEntries);Text(actor,128);var r=dossier.IvaAllocations.SingleOrDefault(x=>x.Id==id)??throw new ArgumentException("Asignación inexistente.");if(dossier.IvaAllocationVoids.Any(x=>x.AllocationId==id))throw new ArgumentException("Asignación ya anulada.");var now=DateTimeOffset.UtcNow;if(now<r.RecordedUtc)throw new ArgumentException("Comprueba el reloj del equipo.");dossier.IvaAllocationVoids.Add(new(id,reason.Trim(),actor.Trim(),now));dossier.Log("Anular asignación IVA",id.ToString(),"Original conservado; reserva local liberada. "+reason.Trim(),actor.Trim());}}
 /// <summary>
 /// States are resolved in this order: void first, then a stored invalidation, then a fresh
 /// comparison. The context is rebuilt once per proposal id within this call, and an
 /// ArgumentException counts as changed evidence. A record stays registered only while the digest
 /// of the rebuilt context equals the digest of its stored source. Nothing is written.
 /// </summary>
 public static IReadOnlyList<IvaAllocationView> Views(Dossier dossier){Validate(dossier);var contexts=new Dictionary<Guid,IvaAllocationContext?>();return dossier.IvaAllocations.Select(r=>{var v=dossier.IvaAllocationVoids.FirstOrDefault(x=>x.AllocationId==r.Id);if(v!=null)return new IvaAllocationView(r,IvaAllocationState.Anulada,v.Reason);var i=dossier.IvaAllocationInvalidations.FirstOrDefault(x=>x.AllocationId==r.Id);if(i!=null)return new IvaAllocationView(r,IvaAllocationState.RequiereNuevaRevision,i.Reason);if(!contexts.TryGetValue(r.Source.ProposalId,out var fresh)){try{fresh=IvaAllocationPreparation.Prepare(dossier,r.Source.ProposalId);}catch(ArgumentException){fresh=null;}contexts[r.Source.ProposalId]=fresh;}bool same=fresh!=null&&Digest(fresh)==Digest(r.Source);string reason=same?"Registro pendiente; reserva local, sin verificación normativa, base×tasa o aprobación fiscal." :"Cambió la propuesta o su evidencia. Conserva reserva local hasta anular con motivo; no se reactiva automáticamente.";return new IvaAllocationView(r,same?IvaAllocationState.RegistradaSinAprobacionFiscal:IvaAllocationState.RequiereNuevaRevision,reason);}).ToArray();}
 /// <summary>
 /// Persists drift found by Views: revision-pending records that have no stored invalidation get
 /// one, using the view's detail and a single shared timestamp. Voided records appear as Anulada
 /// and are never invalidated here. A repeated call adds no duplicate for the same record.
 /// </summary>
 public static void Refresh(Dossier dossier,string actor){if(dossier.IvaAllocations.Count==0)return;lock(dossier){var changed=Views(dossier).Where(x=>x.State==IvaAllocationState.RequiereNuevaRevision&&!dossier.IvaAllocationInvalidations.Any(i=>i.AllocationId==x.Record.Id)).ToArray();var now=DateTimeOffset.UtcNow;if(changed.Any(x=>now<x.Record.RecordedUtc))throw new ArgumentException("Comprueba el reloj antes de invalidar asignaciones.");foreach(var v in changed){dossier.IvaAllocationInvalidations.Add(new(v.Record.Id,v.Detail,now));dossier.Log("Asignación IVA requiere nueva revisión",v.Record.Id.ToString(),v.Detail,actor);}}}
 /// <summary>
 /// Runs the coverage ledger's validation first, then checks for null lists, enforces the per-list
 /// limits, and rejects IVA entries under a format version below 7.
 /// </summary>
 public static void Validate(Dossier dossier){CoverageReviewLedger.Validate(dossier);if(dossier.IvaAllocations==null||dossier.IvaAllocationVoids==null||dossier.IvaAllocationInvalidations==null||dossier.IvaAllocations.Count>MaxEntries||dossier.IvaAllocationVoids.Count>MaxEntries||dossier.IvaAllocationInvalidations.Count>MaxEntries||(dossier.FormatVersion<7&&dossier.IvaAllocations.Count+dossier.IvaAllocationVoids.Count+dossier.IvaAllocationInvalidations.Count>0))throw new ArgumentException("Formato o tamaño del registro IVA incompatible.");var ids=new Dictionary<Guid,IvaAllocationRecord>();var proposals=dossier.FiscalProposals.ToDictionary(x=>x.Id);
 // Each record's source must match its fiscal proposal field by field, and the NoIncluir
 // treatment is refused. Candidate keys are rebuilt from the source and tax paths, so
 // editing a path or UUID without rebuilding the key fails. Lines must reference distinct existing
 // candidates and carry at most six decimal places.
 foreach(var r in dossier.IvaAllocations){if(r==null||r.Id==Guid.Empty||!ids.TryAdd(r.Id,r)||r.ContractVersion!=Version||r.Source==null||r.Lines==null||!Time(r.RecordedUtc)||!proposals.TryGetValue(r.Source.ProposalId,out var fp)||r.RecordedUtc<fp.RecordedUtc)throw new ArgumentException("Identidad o fecha de asignación incompatible.");Text(r.Actor,128);var s=r.Source;bool bad=s.DecisionId!=fp.Source.DecisionId||s.InvoiceUuid!=fp.Source.InvoiceUuid||s.RepUuid!=fp.Source.RepUuid||s.InvoiceSha256!=fp.InvoiceSha256||s.RepSha256!=fp.RepSha256||s.PaymentNumber!=fp.Source.PaymentNumber||s.Installment!=fp.Source.Installment||s.Currency!=fp.Source.Currency||s.Treatment!=fp.Treatment||s.Treatment==ProposedFiscalTreatment.NoIncluir||!Hash(s.ContextSha256)||s.Candidates==null||s.Candidates.Count<1||s.Candidates.Count>IvaAllocationPreparation.MaxLines||r.Lines.Count<1||r.Lines.Count>IvaAllocationPreparation.MaxLines;if(bad)throw new ArgumentException("Fuente de asignación incompatible con la propuesta.");var candidates=new Dictionary<string,IvaAllocationCandidate>();foreach(var c in s.Candidates){if(c==null||c.Key==null||!candidates.TryAdd(c.Key,c)||c.ConceptNumber<=0||!Amount(c.ConceptBase)||c.ConceptBase<=0||!Amount(c.ConceptTax)||!Amount(c.RepBase)||c.RepBase<=0||!Amount(c.RepTax)||c.Rate<0||c.Rate>1)throw new ArgumentException("Candidato IVA inválido.");Text(c.ConceptTaxPath,MaxEntries);Text(c.RepTaxPath,MaxEntries);if(c.Key!=IvaAllocationPreparation.CandidateKey(s.ProposalId,s.InvoiceUuid,s.InvoiceSha256,s.RepUuid,s.RepSha256,c.ConceptTaxPath,c.RepTaxPath))throw new ArgumentException("Identidad de candidato IVA incompatible.");}var keys=new HashSet<string>();foreach(var l in r.Lines){if(l==null||l.CandidateKey==null||!keys.Add(l.CandidateKey)||!candidates.ContainsKey(l.CandidateKey)||!Amount(l.ProposedBase)||l.ProposedBase<=0||!Amount(l.ProposedTax)||decimal.Round(l.ProposedBase,6)!=l.ProposedBase||decimal.Round(l.ProposedTax,6)!=l.ProposedTax)throw new ArgumentException("Renglón IVA inválido o duplicado.");Text(l.Criterion,MaxEntries);Text(l.DeclaredBasis,MaxEntries);}
 // Editing any stored amount or text breaks the fingerprint match. The single-record reservation
 // check keeps a record's own lines within each concept and DR row.
 if(!Hash(r.SnapshotSha256)||r.SnapshotSha256!=Fingerprint(r.Source,r.Lines))throw new ArgumentException("La instantánea IVA no coincide con su huella.");CheckReservations([r]);}
 if(dossier.IvaAllocations.Sum(x=>x.Lines.Count)>MaxTotalRows||dossier.IvaAllocations.Sum(x=>x.Source.Candidates.Count)>MaxTotalRows)throw new ArgumentException("Historial IVA demasiado grande.");
 // Each void and each invalidation must name a distinct existing record and carry a UTC time no
 // earlier than that record's; one record may have both.
 var voids=new HashSet<Guid>();foreach(var v in dossier.IvaAllocationVoids){if(v==null||!voids.Add(v.AllocationId)||!ids.TryGetValue(v.AllocationId,out var r)||!Time(v.RecordedUtc)||v.RecordedUtc<r.RecordedUtc)throw new ArgumentException("Anulación IVA inválida.");Text(v.Reason,MaxEntries);Text(v.Actor,128);}var invalidated=new HashSet<Guid>();foreach(var i in dossier.IvaAllocationInvalidations){if(i==null||!invalidated.Add(i.AllocationId)||!ids.TryGetValue(i.AllocationId,out var r)||!Time(i.RecordedUtc)||i.RecordedUtc<r.RecordedUtc)throw new ArgumentException("Invalidación IVA inválida.");Text(i.Reason,MaxEntries);}CheckReservations(Active(dossier));}
 /// <summary>
 /// Invalidated records stay active; only a void releases their reservation.
 /// </summary>
 static IEnumerable<IvaAllocationRecord> Active(Dossier d){var voided=d.IvaAllocationVoids.Select(x=>x.AllocationId).ToHashSet();return d.IvaAllocations.Where(x=>!voided.Contains(x.Id));}
 /// <summary>
 /// Allows one record per proposal, one hash and currency per invoice UUID, and one hash per REP
 /// UUID, with UUIDs compared case-insensitively. Lines grouped by concept or DR path must agree on
 /// base, tax and rate, and their sums must not exceed the first candidate's. Example: a concept
 /// with base 1000 and tax 160 reserved at 600/96 and 500/80 sums to a base of 1100, which throws.
 /// </summary>
 static void CheckReservations(IEnumerable<IvaAllocationRecord> records){var all=records.ToArray();if(all.GroupBy(x=>x.Source.ProposalId).Any(x=>x.Count()>1))throw new ArgumentException("Ya existe asignación de esta propuesta, incluso invalidada. Anula antes de reemplazar.");foreach(var p in all.GroupBy(x=>x.Source.InvoiceUuid.ToUpperInvariant()))if(p.Select(x=>(x.Source.InvoiceSha256,x.Source.Currency)).Distinct().Count()!=1)throw new ArgumentException("Fuentes distintas para una factura reservada; revisar y anular antes de reemplazar.");foreach(var p in all.GroupBy(x=>x.Source.RepUuid.ToUpperInvariant()))if(p.Select(x=>x.Source.RepSha256).Distinct().Count()!=1)throw new ArgumentException("Fuentes distintas para un REP reservado.");var flat=all.SelectMany(r=>r.Lines.Select(l=>(r.Source,line:l,candidate:r.Source.Candidates.Single(c=>c.Key==l.CandidateKey)))).ToArray();foreach(var g in flat.GroupBy(x=>(x.Source.InvoiceUuid.ToUpperInvariant(),x.Source.Currency,x.candidate.ConceptTaxPath))){var first=g.First().candidate;var conflict=g.Any(x=>x.candidate.ConceptBase!=first.ConceptBase||x.candidate.ConceptTax!=first.ConceptTax||x.candidate.Rate!=first.Rate);if(!conflict&&g.Sum(x=>x.line.ProposedBase)<=first.ConceptBase&&g.Sum(x=>x.line.ProposedTax)<=first.ConceptTax)continue;throw new ArgumentException("Asignación excede o contradice el concepto al acumular pagos del expediente; invalidaciones mantienen reserva hasta anular.");}foreach(var g in flat.GroupBy(x=>(x.Source.RepUuid.ToUpperInvariant(),x.Source.Currency,x.candidate.RepTaxPath))){var first=g.First().candidate;var conflict=g.Any(x=>x.candidate.RepBase!=first.RepBase||x.candidate.RepTax!=first.RepTax||x.candidate.Rate!=first.Rate);if(!conflict&&g.Sum(x=>x.line.ProposedBase)<=first.RepBase&&g.Sum(x=>x.line.ProposedTax)<=first.RepTax)continue;throw new ArgumentException("Asignación excede o contradice el renglón DR reservado.");}}
 /// <summary>
 /// Goes through Views, so an invalid dossier throws here too. Amount lines use invariant
 /// formatting, so decimals always print with a point.
 /// </summary>
 public static string Describe(Dossier dossier){var sb=new StringBuilder("ASIGNACIONES IVA REGISTRADAS · SIN APROBACIÓN FISCAL\n");sb.AppendLine("Reservas sólo en ESTE expediente; no se comparan otros archivos. Invalidaciones conservan reserva hasta anular explícitamente. Guardar expediente para persistir cambios.");foreach(var v in Views(dossier)){var r=v.Record;sb.AppendLine($"Asignación {r.Id} · {v.State} · registró {r.Actor} · UTC {r.RecordedUtc:O}. {v.Detail}");sb.AppendLine($"Propuesta {r.Source.ProposalId} · factura {r.Source.InvoiceUuid} · REP {r.Source.RepUuid} · pago {r.Source.PaymentNumber} · parcialidad {r.Source.Installment} · {r.Source.Currency} · {r.Source.Treatment}.");sb.AppendLine($"Huella de instantánea {r.SnapshotSha256} · factura {r.Source.InvoiceSha256} · REP {r.Source.RepSha256}.");foreach(var l in r.Lines){var c=r.Source.Candidates.Single(x=>x.Key==l.CandidateKey);sb.AppendLine(FormattableString.Invariant($"Concepto {c.ConceptNumber} · base propuesta {l.ProposedBase} · impuesto propuesto {l.ProposedTax}; {c.ConceptTaxPath} ← {c.RepTaxPath}."));sb.AppendLine($"Criterio: {l.Criterion}. Fundamento declarado NO comprobado: {l.DeclaredBasis}.");}sb.AppendLine(IvaAllocationDiagnostics.FromValidatedView(dossier,v).Describe());foreach(var i in dossier.IvaAllocationInvalidations.Where(x=>x.AllocationId==r.Id))sb.AppendLine($"Invalidación UTC {i.RecordedUtc:O}: {i.Reason}");foreach(var n in dossier.IvaAllocationVoids.Where(x=>x.AllocationId==r.Id))sb.AppendLine($"Anulación UTC {n.RecordedUtc:O} por {n.Actor}: {n.Reason}");}if(dossier.IvaAllocations.Count==0)sb.AppendLine("Sin asignaciones registradas.");sb.AppendLine("Diagnóstico aritmético exacto separado; no verifica tolerancias SAT, elegibilidad, reparto proporcional, ajustes ni integridad del periodo. No alimenta calculadora.");return sb.ToString();}
 /// <summary>
 /// Because Version is inside the hashed JSON, changing that constant changes every fingerprint.
 /// </summary>
 static string Fingerprint(IvaAllocationContext source,IReadOnlyList<IvaAllocationLine> lines)=>Digest(new{Version,source,lines});
 /// <summary>
 /// Produces 64 uppercase hex characters; the serialized buffer is zeroed even when hashing throws.
 /// </summary>
 static string Digest(object value){var b=JsonSerializer.SerializeToUtf8Bytes(value);try{return Convert.ToHexString(SHA256.HashData(b));}finally{CryptographicOperations.ZeroMemory(b);}}
 /// <summary>
 /// Amount accepts 0 through eighteen nines; Hash accepts 64 hex digits in either case; Time
 /// rejects the default value and any nonzero offset.
 /// </summary>
 static bool Amount(decimal x)=>x>=0&&x<=999_999_999_999_999_999m; static bool Hash(string v)=>v is{Length:64}&&v.All(Uri.IsHexDigit); static bool Time(DateTimeOffset x)=>x!=default&&x.Offset==TimeSpan.Zero; static void Text(string? x,int max){if(string.IsNullOrWhiteSpace(x)||x.Length>max||x.Any(char.IsControl))throw new ArgumentException("Texto de asignación inválido.");}
}
