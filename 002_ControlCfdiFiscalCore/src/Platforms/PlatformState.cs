/*
 * Serializes a working session for hashing and keeps an audit trail. Record turns each tracked
 * item into keyed JSON and logs additions, changes and removals against the previous snapshot into
 * History. It then stores the new snapshot and the SHA-256 of Inputs as RevisionHash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace ControlCfdiFiscal.Core.Platforms;
public static class PlatformState
{
 /// <summary>
 /// Read-only properties are left out of the JSON, and unmapped members are rejected only when this
 /// instance deserializes.
 /// </summary>
 public static readonly JsonSerializerOptions Options=new(){IgnoreReadOnlyProperties=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// This uses default serializer options rather than Options, and retention documents contribute
 /// only their UUID and hash.
 /// </summary>
 public static string Inputs(PlatformWorkingSession s)=>JsonSerializer.Serialize(new{s.Profile,s.RuleVersion,s.Collections,s.Operators,s.Expenses,s.Certificates,s.Composition,s.Captures,s.Obligations,s.RetentionSources,s.CoverageMonthReviewed,s.Imported612Evidence,Cfdi=new{s.CashLedger.Dossier.Profile,Documents=s.CashLedger.Dossier.Documents.Select(d=>new{d.Sha256,d.Document}),SourceDecisions=s.CashLedger.SourceDecisions,Movements=s.CashLedger.Movements,Notes=s.CashLedger.Notes,Investments=s.CashLedger.Investments},Retentions=s.RetentionDocuments.Select(d=>new{d.Uuid,d.Sha256})});
 public static string Fingerprint(PlatformWorkingSession s)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Inputs(s))));
 /// <summary>
 /// Items sharing a key overwrite each other, so the last one is kept. Every line from one call
 /// shares a single UTC timestamp. History is written before RevisionEntries is replaced because
 /// the comparison needs the old snapshot.
 /// </summary>
 public static void Record(PlatformWorkingSession s){var entries=new Dictionary<string,string>();void E(string y,object o)=>entries[y]=JsonSerializer.Serialize(o,Options);E("Perfil",s.Profile);foreach(var c in s.Captures)E("Campo:"+c.Code,c);foreach(var c in s.Collections)E("Cobro:"+c.CashEventKey,c);foreach(var o in s.Operators)E("Operador:"+o.Key,o);foreach(var e in s.Expenses)E("Gasto:"+e.Key,e);foreach(var r in s.RetentionSources)E("Fuente:"+r.Uuid,r);foreach(var c in s.Certificates)E("Constancia:"+c.Key,c);foreach(var c in s.Obligations)E("Obligación:"+c.Code,c);E("Cobertura",new{s.CoverageMonthReviewed,s.Imported612Evidence});var at=DateTimeOffset.UtcNow.ToString("O");foreach(var kv in entries){s.RevisionEntries.TryGetValue(kv.Key,out var old);if(old!=kv.Value)s.History.Add(at+" Responsable="+s.Profile.Responsible+" "+kv.Key+" Antes="+(old??"Sin registro")+" Después="+kv.Value);}foreach(var k in s.RevisionEntries.Keys.Except(entries.Keys))s.History.Add(at+" Retirado "+k+" Antes="+s.RevisionEntries[k]);s.RevisionEntries=entries;s.RevisionHash=Fingerprint(s);}
}
