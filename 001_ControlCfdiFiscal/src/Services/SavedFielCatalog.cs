/*
 * Keeps a per-user catalog of saved e.firma credentials (certificate, private key and password),
 * one protected file per RFC, each named by the SHA-256 hex of the RFC. Save and UpdatePassword
 * check that the certificate matches the RFC and that the key opens with the password. They then
 * serialize the entry, pass it through the injected protector and write it atomically behind an
 * "RFV1" header. Read reverses that and validates each field, and List, Open, Inspect, Selection,
 * Remove and AcquireUse all go through it. One static lock guards file access and the shared
 * Active counts that AcquireUse leases raise, so saving, updating or removing a leased RFC is
 * refused.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed class SavedFielCatalog
{
    /// <summary>
    /// Maximum caps how many saved RFCs exist and how many .rfv files List accepts. Limit caps a
    /// stored file, header included, at 128 KiB, which is why the writers reject protected payloads
    /// above Limit-4.
    /// </summary>
    private const int Maximum = 15; private const int Limit = 128 * 1024;
    /// <summary>
    /// Gate is static, so every instance shares one lock even when pointed at different folders.
    /// Save takes it and then calls List, which takes it again; Monitor locks are reentrant, so
    /// this nesting does not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Maps an RFC to the number of undisposed UseLease objects covering it; an RFC is a key only
    /// while that count is above zero.
    /// </summary>
    private static readonly Dictionary<string, int> Active = new(StringComparer.Ordinal);
    private readonly string folder; private readonly ISavedFielProtector protector;
    internal static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ImportadorGeneral","MisRFC");
    internal sealed record Item(string Rfc,string Name,DateTimeOffset ExpiresUtc,bool IsCurrent);
    internal SavedFielCatalog(string? folder=null,ISavedFielProtector? protector=null){this.folder=folder??DefaultFolder;this.protector=protector??new WindowsSavedFielProtector();}
    /// <summary>
    /// The RFC is validated before hashing, and the file name is 64 uppercase hex characters plus
    /// ".rfv", so the name never shows the RFC itself.
    /// </summary>
    private string PathFor(string rfc){SatDownloadQuery.ValidateRfc(rfc);var hash=Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(rfc)));return Path.Combine(folder,hash+".rfv");}
    /// <summary>
    /// Returns an empty array when the folder does not exist; any unreadable, mislabeled or
    /// over-limit file makes the whole listing throw rather than being skipped.
    /// </summary>
    internal Item[] List(DateTimeOffset now,CancellationToken cancellation=default)
    {
        cancellation.ThrowIfCancellationRequested();
        lock(Gate){
            if(!Directory.Exists(folder))return Array.Empty<Item>();
            string[] files=Directory.GetFiles(folder,"*.rfv",SearchOption.TopDirectoryOnly);
            // Counting happens before any decryption, so a folder with 16 .rfv files fails
            // immediately.
            if(files.Length>Maximum)throw new InvalidDataException("Catálogo excede el máximo; revisa los archivos protegidos.");
            var result=new List<Item>();
            foreach(string file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                // Disposing the entry zeroes its certificate, key and password bytes once Describe
                // has copied what the Item needs.
                using var entry=Read(file);
                // A file only counts if its name equals the hash of the RFC stored inside it, so a
                // copied or renamed entry is rejected.
                if(Path.GetFullPath(file)!=Path.GetFullPath(PathFor(entry.Rfc)))throw new InvalidDataException("El catálogo contiene una entrada mal identificada.");
                result.Add(Describe(entry,now));
            }
            if(result.Select(x=>x.Rfc).Distinct(StringComparer.Ordinal).Count()!=result.Count)throw new InvalidDataException("El catálogo contiene RFC duplicados.");
            // Sorted by display name ignoring case in the current culture, with the RFC as an
            // ordinal tie-breaker.
            return result.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ThenBy(x=>x.Rfc,StringComparer.Ordinal).ToArray();
        }
    }
    internal Item Save(string rfc,string name,string certificatePath,string keyPath,System.Security.SecureString password,bool replace,DateTimeOffset now,CancellationToken cancellation=default)
    {
        cancellation.ThrowIfCancellationRequested();
        // The name must be non-blank, at most 80 characters and free of control characters; it is
        // stored trimmed, matching the 1–80 check Read applies.
        if(string.IsNullOrWhiteSpace(name)||name.Length>80||name.Any(char.IsControl))throw new InvalidDataException("Escribe un nombre corto para el RFC.");
        certificatePath=BatchLocalInputPath.Resolve(certificatePath,".cer");
        keyPath=BatchLocalInputPath.Resolve(keyPath,".key");
        // Both inputs must be 1 byte to 32 KiB; the try/finally that follows zeroes them whatever
        // the outcome.
        byte[] cert=ReadSmall(certificatePath),key=ReadSmall(keyPath);byte[]? pass=null,entryBytes=null,protectedBytes=null;
        try{
            if(!CertificateRfcIdentity.MatchesDownloadRfc(cert,rfc))throw new InvalidDataException("El certificado no corresponde al RFC indicado.");
            SatDesktopDownload.CheckCandidate(cert);
            // Loading the credential at now proves certificate, key and password work together;
            // the credential is disposed at once and only the password's UTF-8 bytes are kept for
            // storage.
            try{Core.TransientPassword.Use(password,chars=>{using var _=LocalRsaCredential.Load(cert,key,chars,now);pass=new byte[Encoding.UTF8.GetByteCount(chars)];Encoding.UTF8.GetBytes(chars,pass);return true;});}
            catch(Exception exception) when(exception is FormatException or CryptographicException){throw new InvalidDataException("La e.firma no abrió localmente. Revisa certificado, llave, contraseña, RFC y vigencia.");}
            // Expiry is taken from NotAfter converted to UTC.
            using var certificate=X509CertificateLoader.LoadCertificate(cert);var expiresUtc=new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
            cancellation.ThrowIfCancellationRequested();
            // Everything from the Active check to the file move runs under Gate. List also
            // validates the whole catalog, so one bad file blocks saving. replace must agree with
            // whether the file exists, and the cap of 15 applies only to new RFCs, so replacing
            // still works at 15.
            lock(Gate){if(Active.ContainsKey(rfc))throw new InvalidOperationException("Este RFC está en una descarga activa; espera a que termine.");var items=List(now,cancellation);string path=PathFor(rfc);bool exists=File.Exists(path);if(exists&&!replace)throw new InvalidOperationException("El RFC ya existe. Revisa la entrada y elige actualizarla expresamente.");if(!exists&&replace)throw new InvalidOperationException("El RFC ya no está guardado. Actualiza la lista.");if(!exists&&items.Length>=Maximum)throw new InvalidOperationException("Máximo 15 RFC guardados.");
             // Layout: Int32 version 1, length-prefixed RFC and trimmed name, then certificate,
             // key and password, each as an Int32 length plus bytes; Read expects exactly this
             // order. The MemoryStream's internal buffer is zeroed after ToArray copies it.
             using var ms=new MemoryStream();using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(1);w.Write(rfc);w.Write(name.Trim());w.Write(cert.Length);w.Write(cert);w.Write(key.Length);w.Write(key);w.Write(pass!.Length);w.Write(pass);}entryBytes=ms.ToArray();if(ms.TryGetBuffer(out var entrySegment))CryptographicOperations.ZeroMemory(entrySegment);
             protectedBytes=protector.Protect(entryBytes);if(protectedBytes.Length>Limit-4)throw new InvalidDataException("Entrada protegida demasiado grande.");
             // The entry is written to a uniquely named .partial file, flushed to disk, then moved
             // over the target, so a reader sees either the old entry or the whole new one.
             // ownsTemp is true only while the temp file exists and has not been moved, so a
             // failure or late cancellation deletes only that file. The old entry stays as it was.
             Directory.CreateDirectory(folder);string temp=Path.Combine(folder,".rfc-"+Guid.NewGuid().ToString("N")+".partial");bool ownsTemp=false;try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ownsTemp=true;stream.Write("RFV1"u8);stream.Write(protectedBytes);stream.Flush(true);}cancellation.ThrowIfCancellationRequested();File.Move(temp,path,true);ownsTemp=false;}finally{if(ownsTemp)File.Delete(temp);}}
            // The returned Item reports IsCurrent as true rather than computing it from the
            // certificate dates as Describe does.
            return new Item(rfc,name.Trim(),expiresUtc,true);
        }finally{CryptographicOperations.ZeroMemory(cert);CryptographicOperations.ZeroMemory(key);if(pass!=null)CryptographicOperations.ZeroMemory(pass);if(entryBytes!=null)CryptographicOperations.ZeroMemory(entryBytes);if(protectedBytes!=null)CryptographicOperations.ZeroMemory(protectedBytes);}
    }
    /// <summary>
    /// Re-encrypts an existing entry with a new password and name, reusing the stored certificate
    /// and key unchanged.
    /// </summary>
    internal Item UpdatePassword(string rfc,string name,System.Security.SecureString password,DateTimeOffset now,CancellationToken cancellation=default)
    {
        cancellation.ThrowIfCancellationRequested();
        if(string.IsNullOrWhiteSpace(name)||name.Length>80||name.Any(char.IsControl))throw new InvalidDataException("Escribe un nombre corto para el RFC.");
        byte[]? pass=null,entryBytes=null,protectedBytes=null;
        // Unlike Save, validation and password checking both happen inside the lock, so the entry
        // cannot change between being read and being rewritten.
        lock(Gate){if(Active.ContainsKey(rfc))throw new InvalidOperationException("Este RFC está en una descarga activa; espera a que termine.");
        // Read throws if no entry exists for the RFC; the using zeroes the old buffers when the
        // method exits.
        string path=PathFor(rfc);using var existing=Read(path);
        if(existing.Rfc!=rfc||!CertificateRfcIdentity.MatchesDownloadRfc(existing.Certificate,rfc))throw new InvalidDataException("La copia guardada no corresponde al RFC.");
        SatDesktopDownload.CheckCandidate(existing.Certificate);
        // On a wrong password nothing has been written, so the stored entry stays as it was.
        try{Core.TransientPassword.Use(password,chars=>{using var _=LocalRsaCredential.Load(existing.Certificate,existing.Key,chars,now);pass=new byte[Encoding.UTF8.GetByteCount(chars)];Encoding.UTF8.GetBytes(chars,pass);return true;});}
        catch(Exception exception) when(exception is FormatException or CryptographicException){throw new InvalidDataException("La llave guardada no abrió con la contraseña indicada. La copia anterior se conservó.");}
        try{cancellation.ThrowIfCancellationRequested();
        using var certificate=X509CertificateLoader.LoadCertificate(existing.Certificate);var expiresUtc=new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
        using var ms=new MemoryStream();using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(1);w.Write(rfc);w.Write(name.Trim());w.Write(existing.Certificate.Length);w.Write(existing.Certificate);w.Write(existing.Key.Length);w.Write(existing.Key);w.Write(pass!.Length);w.Write(pass);}entryBytes=ms.ToArray();if(ms.TryGetBuffer(out var entrySegment))CryptographicOperations.ZeroMemory(entrySegment);
        protectedBytes=protector.Protect(entryBytes);if(protectedBytes.Length>Limit-4)throw new InvalidDataException("Entrada protegida demasiado grande.");
        // Same temp-file-then-move write as Save, without CreateDirectory, because the folder
        // already held the entry just read.
        string temp=Path.Combine(folder,".rfc-"+Guid.NewGuid().ToString("N")+".partial");bool ownsTemp=false;try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ownsTemp=true;stream.Write("RFV1"u8);stream.Write(protectedBytes);stream.Flush(true);}cancellation.ThrowIfCancellationRequested();File.Move(temp,path,true);ownsTemp=false;}finally{if(ownsTemp)File.Delete(temp);}
        return new Item(rfc,name.Trim(),expiresUtc,true);
        }finally{if(pass!=null)CryptographicOperations.ZeroMemory(pass);if(entryBytes!=null)CryptographicOperations.ZeroMemory(entryBytes);if(protectedBytes!=null)CryptographicOperations.ZeroMemory(protectedBytes);}
    }
    }
    /// <summary>
    /// The returned credential belongs to the caller; this method does not consult Active, so
    /// opening needs no lease.
    /// </summary>
    internal LocalRsaCredential Open(string rfc,DateTimeOffset now)
    {
        lock(Gate){
        using var entry=Read(PathFor(rfc));
        if(entry.Rfc!=rfc||!CertificateRfcIdentity.MatchesDownloadRfc(entry.Certificate,rfc))throw new InvalidDataException("La entrada no corresponde al RFC elegido.");
        // The stored UTF-8 password is decoded into a char array, which the finally zeroes byte by
        // byte after Load, whether or not Load succeeds.
        SatDesktopDownload.CheckCandidate(entry.Certificate);char[] chars=Encoding.UTF8.GetChars(entry.Password);
        try{return LocalRsaCredential.Load(entry.Certificate,entry.Key,chars,now);}finally{CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(chars.AsSpan()));}
    }}
    /// <summary>
    /// Checks only that the stored RFC matches; Describe then verifies the certificate against it.
    /// </summary>
    internal Item Inspect(string rfc,DateTimeOffset now)
    {
        lock(Gate){using var entry=Read(PathFor(rfc));if(entry.Rfc!=rfc)throw new InvalidDataException("RFC protegido inconsistente.");return Describe(entry,now);}
    }
    internal GeneralSatCertificateSelection Selection(string rfc,DateTimeOffset now)
    {
        // Unlike Describe, which just reports IsCurrent false, this throws when now falls outside
        // NotBefore..NotAfter. The representative RFC comes from inspecting the certificate.
        lock(Gate){using var entry=Read(PathFor(rfc));if(entry.Rfc!=rfc||!CertificateRfcIdentity.MatchesDownloadRfc(entry.Certificate,rfc))throw new InvalidDataException("El certificado guardado no corresponde al RFC.");using var x=X509CertificateLoader.LoadCertificate(entry.Certificate);var notBefore=new DateTimeOffset(x.NotBefore.ToUniversalTime());var expires=new DateTimeOffset(x.NotAfter.ToUniversalTime());if(now<notBefore||now>expires)throw new InvalidDataException("La FIEL guardada está fuera de vigencia; actualízala en el catálogo.");return new GeneralSatCertificateSelection(rfc,notBefore,expires,CertificateRfcIdentity.InspectCertificate(entry.Certificate).RepresentativeRfc);}
    }
    /// <summary>
    /// The entry is read and checked before deletion, so a file that cannot be decrypted or parsed
    /// cannot be removed through this method.
    /// </summary>
    internal void Remove(string rfc)
    {
        lock(Gate){
        if(Active.ContainsKey(rfc))throw new InvalidOperationException("Este RFC está en uso; detén la descarga antes de quitarlo.");
        string path=PathFor(rfc);using var entry=Read(path);if(entry.Rfc!=rfc)throw new InvalidDataException("RFC protegido inconsistente.");File.Delete(path);
    }}
    /// <summary>
    /// Duplicates are dropped before counting, so ["A","A"] is one RFC; anything outside 1–10
    /// distinct RFCs is refused.
    /// </summary>
    internal IDisposable AcquireUse(IEnumerable<string> rfcs)
    {var selected=rfcs.Distinct(StringComparer.Ordinal).ToArray();if(selected.Length is<1 or>10)throw new ArgumentException("Selección inválida.");
        // Every entry is read before any count is raised, so a failure leaves Active unchanged.
        // Two leases on A make Active["A"] 2, and disposing one leaves 1.
        lock(Gate){foreach(string rfc in selected)using(var entry=Read(PathFor(rfc)))if(entry.Rfc!=rfc)throw new InvalidDataException("RFC protegido inconsistente.");foreach(string rfc in selected)Active[rfc]=Active.GetValueOrDefault(rfc)+1;}
        return new UseLease(selected);
    }
    /// <summary>
    /// Dispose is idempotent through the disposed flag; the count for each RFC drops by one, and
    /// the key is removed at zero so ContainsKey means "in use".
    /// </summary>
    private sealed class UseLease:IDisposable{private string[] rfcs;private bool disposed;public UseLease(string[] rfcs)=>this.rfcs=rfcs;public void Dispose(){lock(Gate){if(disposed)return;disposed=true;foreach(string rfc in rfcs){int count=Active[rfc]-1;if(count==0)Active.Remove(rfc);else Active[rfc]=count;}}}}
    /// <summary>
    /// IsCurrent uses inclusive bounds, so a certificate expiring at exactly now still counts as
    /// current.
    /// </summary>
    private static Item Describe(Entry entry,DateTimeOffset now){if(!CertificateRfcIdentity.MatchesDownloadRfc(entry.Certificate,entry.Rfc))throw new InvalidDataException("Certificado guardado no coincide con su RFC.");using var certificate=X509CertificateLoader.LoadCertificate(entry.Certificate);var expires=new DateTimeOffset(certificate.NotAfter.ToUniversalTime());return new Item(entry.Rfc,entry.Name,expires,now.UtcDateTime>=certificate.NotBefore.ToUniversalTime()&&now.UtcDateTime<=certificate.NotAfter.ToUniversalTime());}
    /// <summary>
    /// Owns the three byte arrays it is given; Dispose zeroes them, while the RFC and name strings
    /// are left as they are.
    /// </summary>
    private sealed class Entry:IDisposable
    {
        private string rfc;private string name;private byte[] certificate;private byte[] key;private byte[] password;
        public Entry(string rfc,string name,byte[] certificate,byte[] key,byte[] password){this.rfc=rfc;this.name=name;this.certificate=certificate;this.key=key;this.password=password;}
        internal string Rfc=>rfc;internal string Name=>name;internal byte[] Certificate=>certificate;internal byte[] Key=>key;internal byte[] Password=>password;
        public void Dispose(){CryptographicOperations.ZeroMemory(certificate);CryptographicOperations.ZeroMemory(key);CryptographicOperations.ZeroMemory(password);}
    }
    private SavedFielCatalog.Entry Read(string path)
    {
        // Files under 16 bytes or over Limit are rejected before the whole file is read into
        // memory.
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);long length=stream.Length;if(length is<16 or>Limit)throw new InvalidDataException("Entrada protegida incompleta o demasiado grande.");
        byte[] raw=new byte[(int)stream.Length];stream.ReadExactly(raw);byte[]? plain=null;
        try{if(!raw.AsSpan(0,4).SequenceEqual("RFV1"u8))throw new InvalidDataException("Formato de catálogo incompatible.");
            // A CryptographicException from the protector becomes an InvalidDataException, the
            // type callers of Read already handle.
            try{plain=protector.Unprotect(raw.AsSpan(4).ToArray());}catch(CryptographicException){throw new InvalidDataException("No se pudo abrir la entrada protegida de esta cuenta Windows.");}
            // Each blob must declare 1 byte to 32 KiB and actually supply that many bytes;
            // ReadBytes returning fewer means the payload was cut short.
            using var ms=new MemoryStream(plain,false);using var reader=new BinaryReader(ms,Encoding.UTF8,true);byte[] blob(){int n=reader.ReadInt32();if(n is<1 or>32*1024)throw new InvalidDataException("Tamaño de credencial inválido.");byte[] value=reader.ReadBytes(n);if(value.Length!=n)throw new InvalidDataException("Credencial incompleta.");return value;}
            if(reader.ReadInt32()!=1)throw new InvalidDataException("Versión de catálogo incompatible.");string rfc=reader.ReadString();SatDownloadQuery.ValidateRfc(rfc);string name=reader.ReadString();if(name.Length is<1 or>80||name.Any(char.IsControl))throw new InvalidDataException("Nombre guardado inválido.");
            // After the Entry is built, c, k and p are set to null so the finally does not zero
            // buffers the Entry now owns. Leftover bytes after the password are treated as
            // corruption.
            byte[]? c=null,k=null,p=null;try{c=blob();k=blob();p=blob();if(ms.Position!=ms.Length)throw new InvalidDataException("Entrada protegida con datos adicionales.");var result=new Entry(rfc,name,c,k,p);p=null;k=null;c=null;return result;}finally{if(c!=null)CryptographicOperations.ZeroMemory(c);if(k!=null)CryptographicOperations.ZeroMemory(k);if(p!=null)CryptographicOperations.ZeroMemory(p);}
        }catch(EndOfStreamException){throw new InvalidDataException("Entrada protegida truncada.");}
        finally{CryptographicOperations.ZeroMemory(raw);if(plain!=null)CryptographicOperations.ZeroMemory(plain);}
    }
    /// <summary>
    /// Reads a whole input file only if it is 1 byte to 32 KiB, the same bound Read applies to
    /// stored blobs.
    /// </summary>
    private static byte[] ReadSmall(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);long length=stream.Length;if(length is<1 or>32*1024)throw new InvalidDataException("Archivo de e.firma vacío o mayor a 32 KiB.");byte[] bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);return bytes;}
}
