/*
 * Keeps two kinds of small per-user records on disk: date segments with a counter, keyed by a hash
 * of a base query, and a send count, keyed by a query's criteria hash. Each record is serialized
 * to JSON, encrypted with Windows DPAPI for the current user using a record-specific entropy,
 * prefixed with a four-byte tag, and written through a staging file. Every public read and update
 * runs under one named mutex, so read-modify-write sequences from different processes in the
 * session cannot interleave. SatFragmentState is a separate immutable value with ordinal-keyed
 * collections.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;
internal sealed class SatFragmentLedger
{
 internal const int MaxSegments=64;const int Limit=65536;
 static readonly byte[] BasePurpose="ControlCfdiFiscal.Fix5002.Segments.v1"u8.ToArray();
 static readonly byte[] SendPurpose="ControlCfdiFiscal.Fix5002.Sends.v1"u8.ToArray();
 static readonly JsonSerializerOptions Strict=new(){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 static readonly Mutex Gate=new(false,@"Local\ControlCfdiFiscal.Fix5002.Ledger");
 readonly string folder;
 internal sealed record Segment(DateTime Start,DateTime End);
 internal sealed record BaseRecord(int Version,string BaseKey,Segment[] Segments,int Counter,DateTimeOffset UpdatedUtc);
 sealed record SendRecord(int Version,string CriteriaHash,int Sends,DateTimeOffset UpdatedUtc);
 internal SatFragmentLedger(string sharedRoot)=>folder=SubmissionStoragePath.Check(System.IO.Path.Combine(sharedRoot,"Fix5002"));
 /// <summary>
 /// SHA-256 rendered as uppercase hex, so every key is 64 characters and safe to use as a file
 /// name.
 /// </summary>
 internal static string BaseKey(SatDownloadQuery baseQuery)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("Fix5002Base-v1\n"+baseQuery.CriteriaHash)));
 string BasePath(string key)=>SubmissionStoragePath.Check(System.IO.Path.Combine(folder,"Tramos",key+".cfs"));
 string SendPath(string criteriaHash)
 {
  string name=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("Fix5002Send-v1\n"+criteriaHash)));
  return SubmissionStoragePath.Check(System.IO.Path.Combine(folder,"Envios",name+".cfn"));
 }
 internal BaseRecord? LoadBase(SatDownloadQuery baseQuery){string k=BaseKey(baseQuery);return Locked(()=>ReadBase(k));}
 internal BaseRecord UpdateBase(SatDownloadQuery baseQuery,Func<BaseRecord?,BaseRecord> change)
 {
  ArgumentNullException.ThrowIfNull(change);
  string k=BaseKey(baseQuery);
  return Locked(()=>{
   BaseRecord? current=ReadBase(k);
   BaseRecord next=change(current);
   // The unsigned cast rejects both an empty array and one that is too long: a length of 0 gives
   // -1, which becomes 4294967295, while a length of 64 gives 63, which passes.
   if(next.Version!=1||next.BaseKey!=k||(uint)(next.Segments.Length-1)>=MaxSegments||next.Counter<0)throw new InvalidDataException("Registro de tramos incompatible.");
   // The change delegate runs inside the lock, so the record it receives is the latest one on
   // disk.
   Write(BasePath(k),"CFS1"u8,JsonSerializer.SerializeToUtf8Bytes(next),BasePurpose);
   return next;
  });
 }
 internal int Sends(SatDownloadQuery query){string path=SendPath(query.CriteriaHash);return Locked(()=>ReadSends(path,query.CriteriaHash));}
 internal int RecordSend(SatDownloadQuery query)
 {
  string path=SendPath(query.CriteriaHash);
  return Locked(()=>{
   // The checked addition throws OverflowException instead of wrapping a count at int.MaxValue to
   // a negative value.
   int count=checked(ReadSends(path,query.CriteriaHash)+1);
   Write(path,"CFN1"u8,JsonSerializer.SerializeToUtf8Bytes(new SendRecord(1,query.CriteriaHash,count,DateTimeOffset.UtcNow)),SendPurpose);
   return count;
  });
 }
 BaseRecord? ReadBase(string key)
 {
  byte[]?bytes=Read(BasePath(key),"CFS1"u8,BasePurpose);
  if(bytes==null)return null;
  try
  {
   BaseRecord? base0=JsonSerializer.Deserialize<BaseRecord>(bytes,Strict);
   // Checking the stored key against the requested one rejects a record copied in under another
   // file name.
   if(base0==null||base0.Version!=1||base0.BaseKey!=key||base0.Segments is not {Length: >=1 and <=MaxSegments})throw new InvalidDataException("Registro de tramos incompatible.");
   return base0;
  }
  catch(JsonException){throw new InvalidDataException("Registro de tramos dañado.");}
  finally{CryptographicOperations.ZeroMemory(bytes);}
 }
 int ReadSends(string path,string criteriaHash)
 {
  byte[]? bytes=Read(path,"CFN1"u8,SendPurpose);
  if(bytes==null)return 0;
  try
  {
   SendRecord? record=JsonSerializer.Deserialize<SendRecord>(bytes,Strict);
   if(record==null||record.Version!=1||record.CriteriaHash!=criteriaHash||record.Sends<0)throw new InvalidDataException("Registro de envios incompatible.");
   return record.Sends;
  }
  catch(JsonException){throw new InvalidDataException("Registro de envios dañado.");}
  finally{CryptographicOperations.ZeroMemory(bytes);}
 }
 static byte[]? Read(string path,ReadOnlySpan<byte> magic,byte[]purpose)
 {
  if(!File.Exists(path))return null;
  byte[] blob=File.ReadAllBytes(path);
  // A minimum of 5 bytes guarantees at least one payload byte after the tag, and the cap stops
  // oversized files from reaching decryption.
  if(blob.Length is<5 or>Limit||!blob.AsSpan(0,4).SequenceEqual(magic))throw new InvalidDataException("Registro Fix5002 incompatible.");
  // A CryptographicException is reported as a record protected by another Windows account.
  try{return ProtectedData.Unprotect(blob.AsSpan(4).ToArray(),purpose,DataProtectionScope.CurrentUser);}
  catch(CryptographicException){throw new InvalidDataException("Registro Fix5002 protegido por otra cuenta de Windows.");}
 }
 static void Write(string path,ReadOnlySpan<byte> magic,byte[]plain,byte[]purpose)
 {
  byte[] protectedPlain;
  try{protectedPlain=ProtectedData.Protect(plain,purpose,DataProtectionScope.CurrentUser);}
  finally{CryptographicOperations.ZeroMemory(plain);}
  // The encrypted body is limited to Limit-4 bytes so that the tag plus body still passes the size
  // check in Read.
  if(protectedPlain.Length>Limit-4)throw new InvalidDataException("Registro Fix5002 excesivo.");
  Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
  SubmissionStoragePath.Check(path);
  // A random suffix together with CreateNew keeps concurrent or leftover staging files from
  // colliding.
  string staging=path+"."+Guid.NewGuid().ToString("N")+".partial";
  try
  {
   // Flush(true) pushes the bytes to disk before the move replaces the existing record.
   using(FileStream stream=new(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(magic);stream.Write(protectedPlain);stream.Flush(true);}
   File.Move(staging,path,true);
  }
  finally{if(File.Exists(staging))File.Delete(staging);}
 }
 static T Locked<T>(Func<T> action)
 {
  bool held=false;
  try
  {
   // An abandoned mutex still grants ownership to this thread, so the work continues rather than
   // failing. A wait longer than 15 seconds raises an IOException.
   try{held=Gate.WaitOne(TimeSpan.FromSeconds(15));}catch(AbandonedMutexException){held=true;}
   if(!held)throw new IOException("Otro proceso mantiene ocupado el registro Fix5002.");
   return action();
  }
  finally{if(held)Gate.ReleaseMutex();}
 }
}
/// <summary>
/// Empty uses ordinal comparers, so sets and dictionaries built from it compare keys byte for byte.
/// </summary>
internal sealed record SatFragmentState(System.Collections.Immutable.ImmutableHashSet<string> Superseded,System.Collections.Immutable.ImmutableArray<SatDownloadQuery> Fragments,System.Collections.Immutable.ImmutableDictionary<string,string> BaseOf,System.Collections.Immutable.ImmutableDictionary<string,int> Splits)
{internal static readonly SatFragmentState Empty=new(System.Collections.Immutable.ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal),System.Collections.Immutable.ImmutableArray<SatDownloadQuery>.Empty,System.Collections.Immutable.ImmutableDictionary<string,string>.Empty.WithComparers(StringComparer.Ordinal),System.Collections.Immutable.ImmutableDictionary<string,int>.Empty.WithComparers(StringComparer.Ordinal));
 /// <summary>
 /// The text omits the contents, so logging the state does not expose query data.
 /// </summary>
 public override string ToString()=>"Division automatica de consultas SAT (datos omitidos)";}
