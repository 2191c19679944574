/*
 * Stores a rental 606 session as a file made of the "R606" marker followed by a DPAPI-encrypted
 * JSON envelope of version 1, which only the current Windows user can decrypt. SaveNew validates
 * the session, requires the snapshot fingerprint to match it, embeds the snapshot, encrypts, and
 * publishes through a temp file without overwriting. Load reverses this, re-validates, re-parses
 * every document from its original XML, invalidates and rebases the determination, and logs the
 * reopening. Plaintext buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;
using ControlCfdiFiscal.Core.Rental606;

namespace ControlCfdiFiscal.Services;

/// <summary>Expediente 606 protegido con DPAPI del usuario actual (SHA256 de cada XML verificado; snapshot histórico incluido).</summary>
public sealed class Rental606SessionStore
{
 static readonly byte[] Magic="R606"u8.ToArray();
 /// <summary>
 /// Passed as DPAPI entropy, so Unprotect needs these same bytes; changing them makes earlier files
 /// unreadable.
 /// </summary>
 static readonly byte[] Purpose="ImportadorCFDI.Rental606.Session.v1"u8.ToArray();
 /// <summary>
 /// With Disallow, any JSON property without a matching member makes deserialization throw instead
 /// of being silently dropped.
 /// </summary>
 static readonly JsonSerializerOptions Options=new(){IgnoreReadOnlyProperties=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
 sealed record Envelope(int Version,Rental606Session Session);

 /// <summary>Crea el archivo exclusivamente y sólo si el snapshot coincide con la captura (revisión/impresión intencional), nunca sobreescribe.</summary>
 public void SaveNew(string path,Rental606Session s,Rental606Snapshot snap)
 {
  Validate(s);
  // A fingerprint taken from an earlier state of the capture is rejected, so the saved snapshot
  // always describes the saved data.
  if(snap.InputFingerprint!=Rental606Determination.Fingerprint(s))throw new InvalidDataException("Captura cambió; vuelva a calcular.");
  // El snapshot debe reflejar el mismo estado aceptado: revisión/cálculo previo de esta captura.
  s.HistoricalSnapshotJson=JsonSerializer.Serialize(new{snap.Rfc,snap.Period,snap.Rules,snap.State,snap.GeneratedUtc,snap.Result,snap.InputsJson,snap.InputFingerprint,Tables=snap.Tables.Select(t=>new{t.Name,Rows=t.CopyRows()})});
  // Load accepts only Version 1.
  var payload=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,s),Options);
  byte[] ct;try{
   // Tope de 128 MiB para el expediente serializado.
   if(payload.Length>128*1024*1024)throw new InvalidDataException("Límite expediente.");
   ct=ProtectedData.Protect(payload,Purpose,DataProtectionScope.CurrentUser);
  }finally{CryptographicOperations.ZeroMemory(payload);}
  // The GUID gives each call its own temp name, so concurrent saves to the same path do not
  // collide.
  var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try
  {
   using(var f=new FileStream(temp,FileMode.CreateNew))
   {
    // Flush(true) pushes the bytes to disk before the rename makes the file visible.
    f.Write(Magic);f.Write(ct);f.Flush(true);
   }
   // With overwrite false, Move throws if path already exists, and the finally block removes the
   // temp file.
   File.Move(temp,path,false);
  }
  finally
  {
   if(File.Exists(temp))File.Delete(temp);
  }
 }
 /// <summary>Valida tamaño, firma, versión y contenido; relee los documentos, invalida y rebasa la determinación y anota la reapertura.</summary>
 public Rental606Session Load(string path)
 {
  var fi=new FileInfo(path);
  // The minimum of 5 bytes is the 4-byte marker plus at least one byte of ciphertext, and it keeps
  // the 4-byte slice below in range.
  if(fi.Length<5||fi.Length>128L*1024*1024)throw new InvalidDataException("Tamaño expediente inválido.");
  byte[] d=File.ReadAllBytes(path);
  if(!d.AsSpan(0,4).SequenceEqual(Magic))throw new InvalidDataException("No es expediente606; no se convierten otros módulos.");
  // Unprotect throws if the file came from another user or its bytes were altered.
  byte[] payload=ProtectedData.Unprotect(d.AsSpan(4).ToArray(),Purpose,DataProtectionScope.CurrentUser);
  try
  {
   var env=JsonSerializer.Deserialize<Envelope>(payload,Options)??throw new InvalidDataException("Expediente vacío.");
   if(env.Version!=1)throw new InvalidDataException("Versión distinta.");
   var s=env.Session;Validate(s);
   // Documentos releídos desde el XML original; determinación invalidada y rebasada.
   var docs=s.Ledger.Dossier.Documents.Select(d=>new ImportedDocument{FileName=d.FileName,OriginalXml=d.OriginalXml,Sha256=d.Sha256,Document=new CfdiReader().Read(d.OriginalXml),Findings=d.Findings}).ToList();
   s.Ledger.Dossier.Documents.Clear();s.Ledger.Dossier.Documents.AddRange(docs);Rental606Determination.Invalidate(s);Rental606Determination.Rebase(s);
   s.History.Add(DateTimeOffset.UtcNow.ToString("O")+" Reabierto: originales/capturas/histórico conservados; renovar revisión.");
   return s;
  }
  finally{CryptographicOperations.ZeroMemory(payload);}
 }
 static void Validate(Rental606Session s)
 {
  var p=s.Profile.Taxpayer;Rental606Workflow.Create(p);if(s.FormatVersion!=1||s.ModuleKey!="PF-RENTAL-606"||s.RuleVersion!="PF606-ART116-BVI-2025-2026-v1"||s.Ledger.Dossier.Profile!=p)throw new InvalidDataException("Contexto/esquema606 distinto.");
  var docs=s.Ledger.Dossier.Documents;if(docs.Count>2000||docs.Sum(d=>(long)d.OriginalXml.Length)>64*1024*1024||s.History.Count>10000||s.CashDecisions.Count>100000)throw new InvalidDataException("Límites expediente.");
  var seenUuids=new HashSet<string>();
  // Each UUID must be unique, and ToHexString yields uppercase hex, so a stored lowercase hash
  // fails the ordinal comparison.
  foreach(var d in docs){if(!seenUuids.Add(d.Document.Uuid)||Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d.OriginalXml))!=d.Sha256||new CfdiReader().Read(d.OriginalXml).Uuid!=d.Document.Uuid)throw new InvalidDataException("Integridad CFDI.");}
  var seed=Rental606Workflow.Create(p);
  // Codes are compared after sorting, so captures {B,A} match seed {A,B}, while a missing, extra
  // or repeated code fails. Every key collection must also be free of duplicates.
  if(!s.Captures.Select(c=>c.Code).Order().SequenceEqual(seed.Captures.Select(c=>c.Code).Order())||!s.Obligations.Select(o=>o.Code).Order().SequenceEqual(seed.Obligations.Select(o=>o.Code).Order())||s.Properties.Select(x=>x.Key).Distinct().Count()!=s.Properties.Count||s.CashDecisions.Select(x=>x.CashEventKey).Distinct().Count()!=s.CashDecisions.Count||s.PredialPayments.Select(x=>x.Key).Distinct().Count()!=s.PredialPayments.Count||s.PredialApplications.Select(x=>x.Key).Distinct().Count()!=s.PredialApplications.Count||s.DeductionLots.Select(x=>x.Key).Distinct().Count()!=s.DeductionLots.Count)throw new InvalidDataException("Campos/claves606 incompatibles.");
 }
}
