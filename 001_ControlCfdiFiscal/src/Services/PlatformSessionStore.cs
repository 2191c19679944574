/*
 * Saves a working session to disk, encrypted with Windows DPAPI for the current user behind a
 * four-byte header, and loads it back. Before saving, the session is validated and the snapshot
 * must match the current inputs. The snapshot is embedded in the session, which is wrapped in a
 * versioned envelope, encrypted, and written through a temp file. Loading reverses these steps,
 * then validates again, re-parses every stored XML, invalidates and rebases the determination, and
 * adds a history entry. The plaintext JSON buffers are zeroed on both paths.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.Platforms;
namespace ControlCfdiFiscal.Services;
public sealed class PlatformSessionStore
{
 /// <summary>
 /// 128 MiB for the whole file and 64 MiB for the combined original XML of all documents.
 /// </summary>
 private const long MaxFileBytes=134217728;
 private const long MaxDocumentBytes=67108864;
 private static readonly byte[] Magic="P625"u8.ToArray();
 /// <summary>
 /// Passed to DPAPI as optional entropy, and Unprotect needs the same bytes, so changing this makes
 /// existing files unreadable.
 /// </summary>
 private static readonly byte[] Purpose="ImportadorCFDI.PF625.Session.v1"u8.ToArray();
 private sealed record Envelope(int Version,PlatformWorkingSession Session);

 public void SaveNew(string path,PlatformWorkingSession s,PlatformSnapshot snapshot)
 {
  Validate(s);
  // Refuses a snapshot computed from an older capture, since its fingerprint would differ from the
  // current inputs.
  if(snapshot.InputFingerprint!=PlatformState.Fingerprint(s))throw new InvalidDataException("Cambió la captura; vuelva a calcular antes de guardar.");
  s.HistoricalSnapshotJson=JsonSerializer.Serialize(new{snapshot.Rfc,snapshot.Period,snapshot.Rules,snapshot.GeneratedUtc,snapshot.State,snapshot.InputFingerprint,snapshot.Result,snapshot.InputsJson,Tables=snapshot.Tables.Select(t=>new{t.Name,Rows=t.CopyRows()})});
  byte[] json=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,s),PlatformState.Options);
  byte[] protectedBytes;
  try
  {
   // The limit is checked on the plaintext; the finally block zeroes it even when this throws or
   // Protect fails.
   if(json.Length>MaxFileBytes)throw new InvalidDataException("Límite expediente.");
   protectedBytes=ProtectedData.Protect(json,Purpose,DataProtectionScope.CurrentUser);
  }
  finally{CryptographicOperations.ZeroMemory(json);}
  // The temp file sits beside the target with a random name, and CreateNew throws if such a file
  // already exists.
  string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try
  {
   using(var stream=new FileStream(temp,FileMode.CreateNew))
   {
    stream.Write(Magic);
    stream.Write(protectedBytes);
    stream.Flush(true);
   }
   // With overwrite false, the move throws if the path exists, so SaveNew never replaces a file;
   // the finally block then removes the leftover temp file.
   File.Move(temp,path,false);
  }
  finally{if(File.Exists(temp))File.Delete(temp);}
 }

 public PlatformWorkingSession Load(string path)
 {
  long length=new FileInfo(path).Length;
  // At least five bytes are needed: the four-byte header plus one byte of payload.
  if(length<5||length>MaxFileBytes)throw new InvalidDataException("Tamaño inválido.");
  byte[] raw=File.ReadAllBytes(path);
  if(!raw.AsSpan(0,4).SequenceEqual(Magic))throw new InvalidDataException("No es expediente Plataformas625; otros módulos no se convierten.");
  // Only the same Windows user with the same Purpose entropy can decrypt.
  byte[] json=ProtectedData.Unprotect(raw.AsSpan(4).ToArray(),Purpose,DataProtectionScope.CurrentUser);
  try
  {
   var envelope=JsonSerializer.Deserialize<Envelope>(json,PlatformState.Options);
   if(envelope is null)throw new InvalidDataException("Vacío.");
   if(envelope.Version!=1)throw new InvalidDataException("Versión incompatible.");
   var session=envelope.Session;
   Validate(session);
   // Parsed CFDI content is rebuilt from the stored original XML, not taken from the deserialized
   // JSON.
   var documents=session.CashLedger.Dossier.Documents.Select(d=>new ImportedDocument{FileName=d.FileName,Sha256=d.Sha256,OriginalXml=d.OriginalXml,Document=new CfdiReader().Read(d.OriginalXml),Findings=d.Findings}).ToList();
   session.CashLedger.Dossier.Documents.Clear();
   session.CashLedger.Dossier.Documents.AddRange(documents);
   session.RetentionDocuments=session.RetentionDocuments.Select(d=>
   {
    var reread=PlatformRetentionReader.Read(d.FileName,d.OriginalXml);
    // Only UUID-conflict issues carry over; the reader regenerates every other issue.
    reread.BlockingIssues.AddRange(d.BlockingIssues.Where(x=>x.StartsWith("ConflictoUUID")));
    return reread;
   }).ToList();
   PlatformDetermination.Invalidate(session);
   PlatformDetermination.Rebase(session);
   session.History.Add(DateTimeOffset.UtcNow.ToString("O")+" Reabierto: histórico conservado; renovar revisiones.");
   return session;
  }
  finally{CryptographicOperations.ZeroMemory(json);}
 }

 /// <summary>
 /// Throws InvalidDataException on a mismatched profile or rule version, exceeded limits, duplicate
 /// UUIDs across both document kinds, a hash or UUID that disagrees with the XML, or capture and
 /// obligation codes that differ from a freshly created workflow.
 /// </summary>
 private static void Validate(PlatformWorkingSession s)
 {
  var preparation=s;
  new Platform625Context(preparation.Profile.Taxpayer).Validate();
  if(s.RuleVersion!=PlatformRules.Version(preparation.Profile.Taxpayer.Year)||s.CashLedger.Dossier.Profile!=preparation.Profile.Taxpayer)throw new InvalidDataException("Perfil/reglas distintos.");
  var documents=s.CashLedger.Dossier.Documents;
  int count=documents.Count+s.RetentionDocuments.Count;
  long bytes=documents.Sum(d=>(long)d.OriginalXml.Length)+s.RetentionDocuments.Sum(d=>(long)d.OriginalXml.Length);
  if(count>2000||bytes>MaxDocumentBytes||preparation.Collections.Count>100000||preparation.History.Count>10000)throw new InvalidDataException("Límite expediente.");
  var uuids=new HashSet<string>();
  foreach(var d in documents)
  {
   // Convert.ToHexString yields uppercase, so stored hashes must be uppercase hex to match.
   if(!uuids.Add(d.Document.Uuid)||Convert.ToHexString(SHA256.HashData(d.OriginalXml))!=d.Sha256||new CfdiReader().Read(d.OriginalXml).Uuid!=d.Document.Uuid)throw new InvalidDataException("Integridad CFDI.");
  }
  foreach(var r in s.RetentionDocuments)
  {
   if(!uuids.Add(r.Uuid)||Convert.ToHexString(SHA256.HashData(r.OriginalXml))!=r.Sha256||PlatformRetentionReader.Read(r.FileName,r.OriginalXml).Uuid!=r.Uuid)throw new InvalidDataException("Integridad retención.");
  }
  var fresh=PlatformWorkflow.Create(preparation.Profile.Taxpayer);
  // Codes are compared as sorted sequences, so order doesn't matter but counts of repeated codes
  // do.
  if(!s.Captures.Select(c=>c.Code).Order().SequenceEqual(fresh.Captures.Select(c=>c.Code).Order())
   ||!s.Obligations.Select(c=>c.Code).Order().SequenceEqual(fresh.Obligations.Select(c=>c.Code).Order())
   ||preparation.Collections.Select(c=>c.CashEventKey).Distinct().Count()!=preparation.Collections.Count
   ||preparation.Certificates.Select(c=>c.Key).Distinct().Count()!=preparation.Certificates.Count)
   throw new InvalidDataException("Esquema/claves incompatibles.");
 }
}
