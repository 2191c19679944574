/*
 * Saves a PF612 working session to disk and reads it back, storing a 4-byte ASCII marker followed
 * by a JSON envelope protected with DPAPI for the current user. SaveNew validates the session,
 * records a revision, serializes and encrypts it, then writes through a unique temporary file that
 * is moved into place. Load checks the marker, decrypts, checks the envelope version and flavor,
 * and validates. It then re-parses every stored XML to rebuild the dossier and invalidates and
 * rebases the determination. Validate is shared by both paths and enforces completeness, size
 * caps, hashes, schema codes and cross-references.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PfGeneral;
namespace ControlCfdiFiscal.Services;
/// <summary>PF612-only extension envelope rolling independently of future PF group formats.</summary>
public sealed class Pf612SessionStore
{
 /// <summary>
 /// Written unencrypted ahead of the ciphertext, so Load can reject foreign files before attempting
 /// decryption.
 /// </summary>
 private static readonly byte[] Magic=Encoding.ASCII.GetBytes("P612");
 /// <summary>
 /// Passed as entropy to both Protect and Unprotect; changing these bytes makes every previously
 /// saved file undecryptable.
 /// </summary>
 private static readonly byte[] Purpose=Encoding.UTF8.GetBytes("ImportadorCFDI.PF612.Session.v1");
 /// <summary>
 /// Unknown JSON properties make deserialization throw a JsonException, which Load rethrows as
 /// InvalidDataException.
 /// </summary>
 private static readonly JsonSerializerOptions Options=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,IgnoreReadOnlyProperties=true};
 /// <summary>
 /// Load accepts only FormatVersion 1 and a non-default SavedUtc.
 /// </summary>
 private sealed record Envelope(int FormatVersion,DateTimeOffset SavedUtc,Pf612WorkingSession Session);
 /// <summary>
 /// Plaintext is zeroed in the finally block even when the 128 MiB check throws, so the serialized
 /// session does not stay in memory.
 /// </summary>
 public void SaveNew(string path,Pf612WorkingSession s)
 {Validate(s);Pf612Determination.RecordRevision(s);var plain=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,DateTimeOffset.UtcNow,s),Options);byte[] enc;try{if(plain.Length>128L*1024*1024)throw new InvalidDataException("Expediente excede límite.");enc=ProtectedData.Protect(plain,Purpose,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(plain);}
 // CreateNew and a GUID name keep concurrent saves apart. Move with overwrite false throws if the
 // path already exists, so SaveNew never replaces a file, and the finally block removes the
 // leftover temporary file.
 var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){fs.Write(Magic);fs.Write(enc);fs.Flush(true);}File.Move(tmp,path,false);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// The length must be between 5 bytes (marker plus at least one byte) and 128 MiB before
 /// allocating. A session saved under a different flavor is refused rather than converted.
 /// </summary>
 public Pf612WorkingSession Load(string path,Pf612Flavor expected)
 {using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(fs.Length<5||fs.Length>128L*1024*1024)throw new InvalidDataException("Tamaño de expediente inválido.");var blob=new byte[checked((int)fs.Length)];fs.ReadExactly(blob);if(!blob.AsSpan(0,4).SequenceEqual(Magic))throw new InvalidDataException("No es expediente PF612 compatible; .cfpm601 no se convierte.");var plain=ProtectedData.Unprotect(blob.AsSpan(4).ToArray(),Purpose,DataProtectionScope.CurrentUser);try{var env=JsonSerializer.Deserialize<Envelope>(plain,Options)??throw new InvalidDataException("Expediente vacío.");if(env.FormatVersion!=1||env.SavedUtc==default||env.Session.Flavor!=expected)throw new InvalidDataException("Formato/módulo PF/PM distinto; no reasignar.");var s=env.Session;Validate(s);
 // XML original se reanaliza desde bytes cifrados.
 var d=s.Dossier;var recovered=new Dossier{Profile=d.Profile,Outcomes=d.Outcomes,Audit=d.Audit};foreach(var doc in d.Documents){var reread=new CfdiReader().Read(doc.OriginalXml);if(reread.Uuid!=doc.Document.Uuid)throw new InvalidDataException("UUID no corresponde al original.");recovered.Documents.Add(new ImportedDocument{FileName=doc.FileName,Sha256=doc.Sha256,OriginalXml=doc.OriginalXml,Document=reread,Findings=doc.Findings});}
 // Each Document comes from re-parsing the XML, not from JSON. Invalidate runs before Rebase, and
 // the history entry uses a round-trip "O" timestamp.
 s.Dossier=recovered;Pf612Determination.Invalidate(s);Pf612Determination.Rebase(s);s.History.Add(DateTimeOffset.UtcNow.ToString("O")+" Reabierto: XML/capturas/ajustes conservados; vigencia/confirmaciones deben renovarse.");return s;}
 catch(JsonException ex){throw new InvalidDataException("Expediente incompatible/dañado.",ex);}finally{CryptographicOperations.ZeroMemory(plain);}}
 /// <summary>
 /// Throws InvalidDataException at the first failed rule; it never repairs data.
 /// </summary>
 private static void Validate(Pf612WorkingSession s)
 {if(s is null||s.FormatVersion!=1||s.Dossier?.Profile is null||s.Captures is null||s.Questions is null||s.Obligations is null||s.SourceDecisions is null||s.Movements is null||s.Notes is null||s.Investments is null||s.History is null||s.RevisionEntries is null)throw new InvalidDataException("Expediente incompleto.");
 // RuleVersion must equal the version computed for the profile's year and flavor.
 new Pf612ModuleContext(s.Dossier.Profile,s.Flavor).Validate();if(s.RuleVersion!=Pf612Rules.Version(s.Dossier.Profile.Year,s.Flavor))throw new InvalidDataException("Reglas módulo/ejercicio incompatibles.");
 if(s.Dossier.Documents.Count>2000||s.Dossier.Documents.Sum(static e=>(long)e.OriginalXml.Length)>64L*1024*1024||s.History.Count>10_000||s.Movements.Count>100_000||s.Investments.Count>10_000)throw new InvalidDataException("Expediente supera límites.");
 // UUIDs must be unique ignoring case. The hash check compares ordinally against uppercase hex, so
 // a lowercase stored hash fails.
 var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var d in s.Dossier.Documents)if(!ids.Add(d.Document.Uuid)||Convert.ToHexString(SHA256.HashData(d.OriginalXml))!=d.Sha256)throw new InvalidDataException("Integridad/UUID XML incompatible.");
 // Current IDs/metadata must equal the version(s) used by the saved statuses/reasons.
 var defaults=Pf612Determination.Create(new Dossier{Profile=s.Dossier.Profile},s.Flavor);
 // Defaults are built from an empty dossier with the same profile. Sorted code lists must match
 // exactly, so codes A,B versus B,A pass, but A,A,B versus A,B fails.
 if(!s.Captures.Select(static f=>f.Code).Order().SequenceEqual(defaults.Captures.Select(static f=>f.Code).Order())||!s.Questions.Select(static q=>q.Code).Order().SequenceEqual(defaults.Questions.Select(static q=>q.Code).Order())||!s.Obligations.Select(static o=>o.Code).Order().SequenceEqual(defaults.Obligations.Select(static o=>o.Code).Order()))throw new InvalidDataException("Esquema fiscal distinto/incompleto.");
 // Status objects are complete and point only to imported XML/captures; PF/PM and schema
 // consistency are validated above.
 if(s.SourceDecisions.Count!=ids.Count||s.SourceDecisions.Select(static d=>d.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=ids.Count||s.SourceDecisions.Any(d=>!ids.Contains(d.Uuid))||s.Movements.Select(static m=>m.Key).Distinct().Count()!=s.Movements.Count||s.Movements.Any(m=>!ids.Contains(m.SourceUuid)||m.InvoiceUuid.Length==0))throw new InvalidDataException("Referencias de fuentes incompatibles.");
 // Captures may cite UUIDs that are only referenced by payments or relations, not just imported
 // ones.
 var references=ids.Concat(s.Dossier.Documents.SelectMany(static e=>e.Document.Payments.Select(static p=>p.InvoiceUuid))).Concat(s.Dossier.Documents.SelectMany(static e=>e.Document.Relations.Select(static r=>r.Uuid))).ToHashSet(StringComparer.OrdinalIgnoreCase);
 // A Period of "2024-03" passes and "2024-3" fails. A null ManualValue or Adjustment counts as 0
 // against the 1e12 absolute cap.
 if(s.Captures.Any(f=>f.SourceUuids.Any(id=>!references.Contains(id)))||s.Notes.Any(n=>!ids.Contains(n.Uuid))||s.Investments.Any(static i=>i.AssetUuid.Length==0||!DateTime.TryParseExact(i.Period,"yyyy-MM",null,System.Globalization.DateTimeStyles.None,out _)))throw new InvalidDataException("Referencias/calendario incompletos.");if(s.Captures.Any(static f=>Math.Abs(f.ManualValue??0)>1_000_000_000_000m||Math.Abs(f.Adjustment??0)>1_000_000_000_000m)||s.History.Any(static h=>h.Length>100_000)||s.ReviewEvidence.Length>100_000||s.Movements.Any(static m=>m.Reason.Length>100_000))throw new InvalidDataException("Contenido supera límites de captura.");
 }
}
