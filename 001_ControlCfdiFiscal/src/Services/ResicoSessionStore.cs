/*
 * Saves and reopens a RESICO working session as a file made of a four-byte Magic prefix followed
 * by DPAPI-protected JSON, bound to the current Windows user and to the Purpose entropy. SaveNew
 * validates the session, records a revision, serializes an Envelope, encrypts it and publishes it
 * through a temporary file. Load reverses those steps, then validates the same way, rebuilds the
 * dossier by re-parsing every stored XML, and invalidates and rebases the determination before
 * returning. Both paths share Validate and zero their plaintext buffers once used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Resico;
namespace ControlCfdiFiscal.Services;
public sealed class ResicoSessionStore
{
 static readonly byte[] Magic="RSCO"u8.ToArray();
 static readonly byte[] Purpose="ImportadorCFDI.RESICO.Session.v1"u8.ToArray();
 /// <summary>
 /// Disallow makes unknown JSON properties fail deserialization, which Load reports as a damaged
 /// file; read-only properties are left out of the JSON.
 /// </summary>
 static readonly JsonSerializerOptions Options=new(){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,IgnoreReadOnlyProperties=true};
 sealed record Envelope(int FormatVersion,DateTimeOffset SavedUtc,ResicoWorkingSession Session);
 /// <summary>
 /// 128L&lt;&lt;20 is 134,217,728 bytes. The move passes overwrite false, so saving onto an
 /// existing path throws and the old file is kept; the finally block removes the temporary file
 /// whenever the move did not happen.
 /// </summary>
 public void SaveNew(string path,ResicoWorkingSession s){Validate(s);ResicoDetermination.RecordRevision(s);byte[] plain=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,DateTimeOffset.UtcNow,s),Options);byte[] cipher;try{if(plain.Length>128L<<20)throw new InvalidDataException("Expediente excede límite.");cipher=ProtectedData.Protect(plain,Purpose,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(plain);}string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(Magic);output.Write(cipher);output.Flush(true);}File.Move(temp,path,false);}finally{if(File.Exists(temp))File.Delete(temp);}}
 public ResicoWorkingSession Load(string path,ResicoFlavor expected)
 {
  // Five bytes is the smallest possible file: four prefix bytes plus at least one protected byte.
  using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<5L||stream.Length>128L<<20)throw new InvalidDataException("Tamaño de expediente inválido.");
  // The checked cast cannot overflow under the size cap, and ReadExactly throws if the file ends
  // early.
  byte[] cipher=new byte[checked((int)stream.Length)];stream.ReadExactly(cipher);if(!cipher.AsSpan(0,4).SequenceEqual(Magic))throw new InvalidDataException("No es expediente RESICO compatible; .cfpm601 no se convierte.");
  // Unprotect throws for another user or a different Purpose. That runs before the try block, so
  // its exception reaches the caller without being wrapped.
  byte[] plain=ProtectedData.Unprotect(cipher.AsSpan(4).ToArray(),Purpose,DataProtectionScope.CurrentUser);
  try{
   // A default SavedUtc rejects envelopes that lacked the field, and the flavor check stops a file
   // from one module being opened in the other.
   Envelope env=JsonSerializer.Deserialize<Envelope>(plain,Options)??throw new InvalidDataException("Expediente vacío.");if(env.FormatVersion!=1||env.SavedUtc==default||env.Session.Flavor!=expected)throw new InvalidDataException("Formato/módulo PF/PM distinto; no reasignar.");
   // Profile, outcomes and audit are carried over, while documents are rebuilt below.
   var session=env.Session;Validate(session);var old=session.Dossier;var fresh=new Dossier{Profile=old.Profile,Outcomes=old.Outcomes,Audit=old.Audit};
   // The parsed document stored in the JSON is discarded. Only its UUID is compared with a fresh
   // parse of the original XML, and its findings are kept.
   foreach(var document in old.Documents){var reread=new CfdiReader().Read(document.OriginalXml);if(reread.Uuid!=document.Document.Uuid)throw new InvalidDataException("UUID no corresponde al original.");fresh.Documents.Add(new(){FileName=document.FileName,Sha256=document.Sha256,OriginalXml=document.OriginalXml,Document=reread,Findings=document.Findings});}
   // The dossier is swapped before Invalidate and Rebase run, so both work on the re-parsed
   // documents.
   session.Dossier=fresh;ResicoDetermination.Invalidate(session);ResicoDetermination.Rebase(session);session.History.Add($"{DateTimeOffset.UtcNow:O} Reabierto: XML/capturas/ajustes conservados; vigencia/confirmaciones deben renovarse.");return session;
  }catch(JsonException e){throw new InvalidDataException("Expediente incompatible/dañado.",e);}finally{CryptographicOperations.ZeroMemory(plain);}
 }
 /// <summary>
 /// Throws InvalidDataException at the first failed check. It runs before every save and after
 /// every load.
 /// </summary>
 static void Validate(ResicoWorkingSession s)
 {
  if(s is null||s.FormatVersion!=1||s.Dossier?.Profile is null||s.Captures is null||s.Questions is null||s.Obligations is null||s.SourceDecisions is null||s.Movements is null||s.Notes is null||s.Investments is null||s.History is null||s.RevisionEntries is null)throw new InvalidDataException("Expediente incompleto.");
  new ResicoModuleContext(s.Dossier.Profile,s.Flavor).Validate();
  if(s.RuleVersion!=ResicoRules.Version(s.Dossier.Profile.Year,s.Flavor))throw new InvalidDataException("Reglas módulo/ejercicio incompatibles.");
  if(s.Dossier.Documents.Count>2000||s.Dossier.Documents.Sum(e=>(long)e.OriginalXml.Length)>64L<<20||s.History.Count>10000||s.Movements.Count>100_000||s.Investments.Count>10_000)throw new InvalidDataException("Expediente supera límites.");
  // UUIDs must be unique ignoring case. Hashes are compared as uppercase hex with ordinal
  // equality, so a lowercase stored hash fails.
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var d in s.Dossier.Documents){if(!ids.Add(d.Document.Uuid)||Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d.OriginalXml))!=d.Sha256)throw new InvalidDataException("Integridad/UUID XML incompatible.");}
  var canonical=ResicoDetermination.Create(new Dossier{Profile=s.Dossier.Profile},s.Flavor);
  // Sorting the codes compares them as multisets, so a missing, extra or duplicated code all fail.
  if(!s.Captures.Select(c=>c.Code).Order().SequenceEqual(canonical.Captures.Select(c=>c.Code).Order())||!s.Questions.Select(q=>q.Code).Order().SequenceEqual(canonical.Questions.Select(q=>q.Code).Order())||!s.Obligations.Select(o=>o.Code).Order().SequenceEqual(canonical.Obligations.Select(o=>o.Code).Order()))throw new InvalidDataException("Esquema fiscal distinto/incompleto.");
  // Each document needs exactly one source decision, movement keys must be unique, and every
  // movement must come from a document.
  if(s.SourceDecisions.Count!=ids.Count||s.SourceDecisions.Select(d=>d.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=ids.Count||s.SourceDecisions.Any(d=>!ids.Contains(d.Uuid))||s.Movements.Select(m=>m.Key).Distinct().Count()!=s.Movements.Count||s.Movements.Any(m=>!ids.Contains(m.SourceUuid)||m.InvoiceUuid.Length==0))throw new InvalidDataException("Referencias de fuentes incompatibles.");
  // Captures may also cite invoices that only appear through payments or relations. Notes, by
  // contrast, must name dossier documents.
  var references=ids.Concat(s.Dossier.Documents.SelectMany(e=>e.Document.Payments.Select(p=>p.InvoiceUuid))).Concat(s.Dossier.Documents.SelectMany(e=>e.Document.Relations.Select(r=>r.Uuid))).ToHashSet(StringComparer.OrdinalIgnoreCase);
  if(s.Captures.Any(f=>f.SourceUuids.Any(id=>!references.Contains(id)))||s.Notes.Any(n=>!ids.Contains(n.Uuid))||s.Investments.Any(i=>i.AssetUuid.Length==0||!DateTime.TryParseExact(i.Period,"yyyy-MM",null,System.Globalization.DateTimeStyles.None,out _)))throw new InvalidDataException("Referencias/calendario incompletos.");
  // A null value counts as zero; the bound is one trillion in absolute value.
  if(s.Captures.Any(f=>Math.Abs(f.ManualValue??0)>1_000_000_000_000m||Math.Abs(f.Adjustment??0)>1_000_000_000_000m)||s.History.Any(h=>h.Length>100_000)||s.ReviewEvidence.Length>100_000||s.Movements.Any(m=>m.Reason.Length>100_000))throw new InvalidDataException("Contenido supera límites de captura.");
 }
}
