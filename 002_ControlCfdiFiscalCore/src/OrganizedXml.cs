/*
 * Copies CFDI XML content into Emitidos and Recibidos subfolders of a chosen folder and records
 * one outcome per source. Each stream is buffered under size limits and optionally checked against
 * an expected ZIP entry length and CRC, then read and filtered by RFC, period and UUID. Process
 * takes an OrganizeState by ref, so the byte total, the seen UUIDs and the results carry over from
 * one call to the next. The file also lends a password to a callback briefly and validates an
 * accounting comparison scope.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Core;

public sealed record OrganizedXml(string Source, string Status, string Detail);
public sealed record OrganizedBatch(string Folder, IReadOnlyList<OrganizedXml> Files)
{ public bool WasCancelled { get; init; } }

public static class SatXmlOrganizer
{
    public const int MaxFiles = 5000;
    /// <summary>
    /// Counts bytes across every stream in one state (200 MiB = 209,715,200), while MaxSingleBytes
    /// caps each buffered document.
    /// </summary>
    public const long MaxTotalBytes = 200L * 1024 * 1024;
    public const long MaxSingleBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Walks from the path up to the root and rejects the path if any level is a reparse point,
    /// such as a symlink or junction.
    /// </summary>
    private static void CheckFolders(string path)
    {
        for (var current = new DirectoryInfo(path); current != null; current = current.Parent)
            if (current.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("No se admiten carpetas con enlaces o redirecciones.");
    }

    /// <summary>
    /// A mutable struct, so Process takes it by ref; otherwise the increments to Total would be
    /// lost between calls.
    /// </summary>
    private struct OrganizeState
    {
        public CancellationToken Cancellation;
        public long Total;
        public CfdiReader Reader;
        public TaxpayerProfile Profile;
        public List<OrganizedXml> Results;
        public Dictionary<string, string> Seen;
        public string Folder;
    }

    private static void Process(ref OrganizeState state, Stream stream, string label, long? expectedLength = null, uint? expectedCrc = null)
    {
        using var memory = new MemoryStream();
        var b = new byte[81920]; int read;
        // Checks limits on each 80 KB chunk before buffering it: with 10,000,000 bytes buffered, a
        // 500,000-byte chunk exceeds 10,485,760 and throws.
        while((read = stream.Read(b)) > 0)
        { state.Cancellation.ThrowIfCancellationRequested(); state.Total += read; if(state.Total > MaxTotalBytes || memory.Length + read > MaxSingleBytes) throw new InvalidDataException("Límite de tamaño."); memory.Write(b,0,read); }
        // Because && binds tighter than ||, a length or CRC mismatch throws on its own, and each
        // check runs only when its expected value is given.
        var data = memory.ToArray(); if(expectedLength.HasValue && data.LongLength != expectedLength.Value || expectedCrc.HasValue && PackageArchiveInspector.ComputeCrc32(data) != expectedCrc.Value) throw new InvalidDataException("Integridad de entrada ZIP incorrecta.");
        var document = state.Reader.Read(data);
        // Rejected documents are not added to Seen, so a later copy of the same UUID can still be
        // processed.
        if(document.Direction(state.Profile) == "RFC ajeno") { state.Results.Add(new(label,"RFC ajeno","No se copió; el RFC elegido no es emisor ni receptor.")); return; }
        if(!state.Profile.Contains(document.IssuedAt)) { state.Results.Add(new(label,"Fuera de periodo","No se copió; se filtra por fecha de emisión, no por fecha de cobro.")); return; }
        var hash = Convert.ToHexString(SHA256.HashData(data));
        // The same UUID with the same hash is a Duplicado and with a different hash a Conflicto
        // UUID; either way the first copy stays.
        if(state.Seen.TryGetValue(document.Uuid, out var previousHash)) { state.Results.Add(new(label, previousHash == hash ? "Duplicado":"Conflicto UUID","Se conserva el primer XML; no se sobrescribe. Los originales seleccionados permanecen intactos.")); return; }
        List<string> roles = [];
        // When the issuer and the receiver both match the profile RFC, the data is written to both
        // folders.
        if(document.IssuerRfc == state.Profile.Rfc) roles.Add("Emitidos");
        if(document.ReceiverRfc == state.Profile.Rfc) roles.Add("Recibidos");
        state.Cancellation.ThrowIfCancellationRequested();
        foreach(var role in roles)
        {
            // The folder chain is checked again after creation, so a redirect placed at creation
            // time is caught.
            var destination = Path.Combine(state.Folder, role); CheckFolders(state.Folder); Directory.CreateDirectory(destination); CheckFolders(destination);
            // CreateNew throws if the file exists, and Guid.Parse gives a lowercase hyphenated
            // name or throws on a malformed UUID.
            using var output = new FileStream(Path.Combine(destination, Guid.Parse(document.Uuid).ToString("D") + ".xml"),FileMode.CreateNew,FileAccess.Write);
            output.Write(data);
        }
        // The UUID is recorded only after every write succeeds.
        state.Seen.Add(document.Uuid,hash); state.Results.Add(new(label,"Copiado",string.Join(" y ",roles) + "; pendiente de revisión fiscal. SHA-256: " + hash));
    }
}

public static class TransientPassword
{
    public delegate TResult PasswordOperation<TResult>(ReadOnlySpan<char> password);
    /// <summary>
    /// Gives the callback a copy of the characters and zeroes both the array and the unmanaged
    /// buffer in finally, even when the callback throws.
    /// </summary>
    public static TResult Use<TResult>(System.Security.SecureString source, PasswordOperation<TResult> operation)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(operation); using var secure=source.Copy();
        if(secure.Length is <1 or >1024) throw new ArgumentException("Longitud de contraseña no admitida.",nameof(source)); secure.MakeReadOnly(); var ptr=IntPtr.Zero; var chars=new char[secure.Length];
        try
        { ptr=System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(secure); System.Runtime.InteropServices.Marshal.Copy(ptr,chars,0,chars.Length); return operation(chars); }
        finally { CryptographicOperations.ZeroMemory(System.Runtime.InteropServices.MemoryMarshal.AsBytes(chars.AsSpan())); if(ptr != IntPtr.Zero) System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }
}
public sealed record AccountingComparisonScope(TaxpayerProfile Profile,int StartMonth,string Obligation,string Measure,string Currency)
{ internal void Validate(){ if(Profile is null || Profile.Validate() is not null || StartMonth<1 || StartMonth>Profile.Month) throw new ArgumentException("Identidad o intervalo documental inválido."); if(!Code(Obligation)||!Code(Measure)||Currency is not ("MXN" or "USD" or "EUR")) throw new ArgumentException("Obligación, concepto o moneda documental inválidos."); }
  /// <summary>
  /// Accepts 1 to 64 characters, each an uppercase ASCII letter, a digit or an underscore.
  /// </summary>
  private static bool Code(string value)=>value!=null && value.Length is>=1 and<=64 && value.All(c=>(c>='A'&&c<='Z')||(c>='0'&&c<='9')||c=='_'); }
public sealed record AccountingAmountEvidence(AccountingEvidenceRole Role,AccountingComparisonScope Scope,string SourceSha256,string ObservedSha256,string Locator,string DocumentVersion,decimal? Amount,bool CaptureConfirmed,bool HasUnresolvedDependencies);
