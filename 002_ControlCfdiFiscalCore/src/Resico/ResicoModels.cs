/*
 * Decision records for questions, obligations, movements, credit notes and investments, plus a
 * workflow that builds or extends a working session from XML paths. Loading validates the profile
 * and flavor, imports into a fresh dossier and hands it to the determination step. Appending works
 * on a JSON copy of an existing session, imports into that copy, then invalidates and rebases it.
 * In both paths a cancelled import surfaces as OperationCanceledException rather than a partial
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace ControlCfdiFiscal.Core.Resico;

public sealed class ResicoQuestion{public string Code{get;set;}="";public string Question{get;set;}="";public string Evidence{get;set;}="";public bool? Confirmed{get;set;}}
public sealed class ResicoObligationChoice{public string Code{get;set;}="";public string Name{get;set;}="";public bool? Applies{get;set;}public string Reason{get;set;}="";}
/// <summary>
/// Nature starts as "Pendiente" until a decision is recorded; the three review flags are tracked
/// separately for cash, ISR and VAT.
/// </summary>
public sealed class ResicoMovementDecision{public string Key{get;set;}="";public string InvoiceUuid{get;set;}="";public string SourceUuid{get;set;}="";public string Nature{get;set;}="Pendiente";public decimal? NetBasisOverride{get;set;}public bool CashReviewed{get;set;}public bool IsrReviewed{get;set;}public bool VatReviewed{get;set;}public string Reason{get;set;}="";}
/// <summary>
/// Treatment likewise starts as "Pendiente"; the three boolean conditions are stored independently
/// of Reviewed.
/// </summary>
public sealed class ResicoNoteDecision{public string Uuid{get;set;}="";public string InvoiceUuid{get;set;}="";public string Treatment{get;set;}="Pendiente";public bool PriorIncomeRecognized{get;set;}public bool NeverCollectedBalance{get;set;}public bool NotAlreadyNetted{get;set;}public string Period{get;set;}="";public bool Reviewed{get;set;}public string Reason{get;set;}="";}
public sealed class ResicoInvestmentAllocation{public string AssetUuid{get;set;}="";public string Period{get;set;}="";public string Criterion{get;set;}="";public decimal? FiscalDeduction{get;set;}public bool Reviewed{get;set;}}
public static class ResicoWorkflow{
 /// <summary>
 /// Validation runs before any file is touched, so a bad profile or flavor fails without importing;
 /// the dossier is created here with the given profile, and a cancelled import throws instead of
 /// reaching Create.
 /// </summary>
 public static ResicoWorkingSession Load(TaxpayerProfile profile,ResicoFlavor flavor,IEnumerable<string> paths,CancellationToken cancellation=default,Action<int>progress=null){new ResicoModuleContext(profile,flavor).Validate();Dossier d=new(){Profile=profile};if(new XmlBatchImporter().Import(d,paths,"RESICO local: selección de usuario",cancellation,progress).WasCancelled)throw new OperationCanceledException();return ResicoDetermination.Create(d,flavor);}
 /// <summary>
 /// The serialize/deserialize round trip produces a separate session, so importing into
 /// preserved.Dossier leaves the caller's object unmodified; read-only properties are excluded from
 /// the copy. Invalidate runs before Rebase, and the history line records a UTC timestamp. The
 /// final cancellation check means a cancel after import still discards the mutated copy.
 /// </summary>
 public static ResicoWorkingSession Append(ResicoWorkingSession original,IEnumerable<string> paths,CancellationToken cancellation=default,Action<int>progress=null){string j=JsonSerializer.Serialize(original,new JsonSerializerOptions{IgnoreReadOnlyProperties=true});var preserved=JsonSerializer.Deserialize<ResicoWorkingSession>(j)??throw new InvalidOperationException("No se pudo preservar la sesión.");if(new XmlBatchImporter().Import(preserved.Dossier,paths,"RESICO local: incorporación al mismo contexto",cancellation,progress).WasCancelled)throw new OperationCanceledException();ResicoDetermination.Invalidate(preserved);ResicoDetermination.Rebase(preserved);preserved.History.Add($"{DateTimeOffset.UtcNow:O} Fuentes incorporadas; capturas preservadas, revisión invalidada.");cancellation.ThrowIfCancellationRequested();return preserved;}
}
