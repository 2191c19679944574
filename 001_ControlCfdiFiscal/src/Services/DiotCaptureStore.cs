/*
 * Saves and loads one DIOT capture per taxpayer RFC and year. Each file is an 8-byte magic header
 * followed by the JSON capture, encrypted with Windows DPAPI for the current user. The RFC and
 * year are added as extra entropy, so a file decrypts only for the profile it was written for.
 * LoadFrom records the file's SHA-256, and Save refuses to overwrite unless the file on disk still
 * has that hash.
 */
using ControlCfdiFiscal.Core; using ControlCfdiFiscal.Core.Diot; using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace ControlCfdiFiscal.Services; public sealed class DiotCaptureStore{private readonly string root; private static readonly byte[] Magic="PCDIOTV1"u8.ToArray(); private static readonly JsonSerializerOptions Json=new(){WriteIndented=true,MaxDepth=32};
/// <summary>
/// The folder comes from the argument, else from the current QA session's store, else from local
/// application data.
/// </summary>
public DiotCaptureStore(string? baseFolder=null){root=baseFolder??LocalQaSession.Current?.StoreRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ControlCfdiFiscal","DIOT");}
private static byte[] Purpose(TaxpayerProfile p)=>Encoding.UTF8.GetBytes("ControlCfdiFiscal DIOT v1 | "+p.Rfc+" | "+p.Year);
public string FilePath(TaxpayerProfile p){var e=p.Validate(); if(e!=null)throw new ArgumentException(e); return Path.Combine(root,p.Rfc,p.Year+".cfdiot");}
public DiotYearCapture Load(TaxpayerProfile p){if(!File.Exists(FilePath(p)))return new(){Rfc=p.Rfc,Year=p.Year}; return LoadFrom(p,FilePath(p));}
/// <summary>
/// The FilePath call serves only to validate the profile. A file must be 9 bytes to 5 MiB and start
/// with the magic. The recorded hash covers the whole encrypted file, and the decrypted bytes are
/// zeroed even when parsing fails.
/// </summary>
public DiotYearCapture LoadFrom(TaxpayerProfile p,string selectedPath){FilePath(p); var full=Path.GetFullPath(selectedPath); if(!full.EndsWith(".cfdiot",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Expediente DIOT .cfdiot requerido."); if(!File.Exists(full))throw new FileNotFoundException("Expediente DIOT no localizado.",full); var b=File.ReadAllBytes(full);if(b.Length<9||b.Length>5242880||!b.AsSpan(0,Magic.Length).SequenceEqual(Magic))throw new ArgumentException("Expediente DIOT incompatible o excede 5 MB.");var plain=ProtectedData.Unprotect(b.AsSpan(Magic.Length).ToArray(),Purpose(p),DataProtectionScope.CurrentUser);try{var y=JsonSerializer.Deserialize<DiotYearCapture>(plain,Json)??throw new ArgumentException("Expediente DIOT vacío.");Validate(y,p);y.LoadedFileSha256=Convert.ToHexString(SHA256.HashData(b));return y;}finally{CryptographicOperations.ZeroMemory(plain);}}
/// <summary>
/// A missing file counts as the empty string, so the capture's recorded hash must equal the hash of
/// the file now on disk.
/// </summary>
public void Save(TaxpayerProfile p,DiotYearCapture value){Validate(value,p);var file=FilePath(p);string before=File.Exists(file)?Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))):"";if(before!=value.LoadedFileSha256)throw new IOException("El expediente DIOT cambió o no se recuperó; no se sobrescribió.");
// The hash is checked again just before the move, to catch a write made in the meantime.
// Afterwards the new file's hash becomes LoadedFileSha256, so a second Save in a row passes. The
// finally block removes the temporary file if the move never happened.
var plain=JsonSerializer.SerializeToUtf8Bytes(value,Json);byte[] encrypted;try{encrypted=ProtectedData.Protect(plain,Purpose(p),DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(plain);}var payload=Magic.Concat(encrypted).ToArray();if(payload.Length>5242880)throw new ArgumentException("Expediente DIOT supera 5 MB.");Directory.CreateDirectory(Path.GetDirectoryName(file)!);var tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(tmp,payload);string latest=File.Exists(file)?Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))):"";if(latest!=before)throw new IOException("El expediente DIOT cambió durante el guardado; no se sobrescribió.");File.Move(tmp,file,true);value.LoadedFileSha256=Convert.ToHexString(SHA256.HashData(payload));}finally{if(File.Exists(tmp))File.Delete(tmp);}}
/// <summary>
/// Requires format version 1, a matching RFC and year, and at most 12 periods, each keyed by its
/// own month from 1 to 12. Each period must stay within the count caps, hold one of three
/// obligation states and key its decisions by their SourceKey.
/// </summary>
private static void Validate(DiotYearCapture y,TaxpayerProfile p){if(y.FormatVersion!=1||y.Rfc!=p.Rfc||y.Year!=p.Year||y.Periods.Count>12)throw new ArgumentException("DIOT RFC/ejercicio/formato incompatible.");foreach(var (month,row) in y.Periods){if(month<1||month>12||row.Month!=month||row.Decisions.Count>20000||row.ManualOperations.Count>10000||row.IntegerFieldsReviewed.Count>30000||(row.Obligation is not ("Corresponde" or "Relevado" or "Falta confirmar")))throw new ArgumentException("Capturas DIOT fuera de límites o periodo incompatible.");if(row.Decisions.Any(x=>x.Key!=x.Value.SourceKey||x.Key.Length>200||x.Value.SourceHash.Length>128||x.Value.PaymentReference.Length>2000))throw new ArgumentException("Decisiones DIOT inválidas.");}}}
