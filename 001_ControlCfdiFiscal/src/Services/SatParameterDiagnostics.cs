/*
 * Records SAT mass-download traffic as reduced diagnostic entries. Identifiers such as RFCs, job,
 * query, request and package IDs become HMAC-SHA256 hex under a per-process random key, and other
 * attributes are kept only when they match fixed formats or choices. A caller opens an Exchange
 * through Begin, passes the outgoing SOAP bytes to Send, may call Failure, then calls End or
 * Dispose, giving a Send entry and a Response or Failure entry that share an OperationId. Wait and
 * Snapshot add timing entries, and Wait borrows the open Exchange from an AsyncLocal. Entries go
 * to a test sink scoped to the current async flow, or else to one background BoundedWriter that
 * appends JSON lines to capped files.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Xml;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>SAT delivery-parameter diagnostics. Test runs are isolated by AsyncLocal and never touch disk.</summary>
internal static class SatParameterDiagnostics
{
    private sealed record TestTarget(Action<Entry>? Sink);
    /// <summary>
    /// AsyncLocal scopes a test sink to the async flow that set it and the flows it starts, so
    /// tests running in parallel do not see each other's sinks.
    /// </summary>
    private static readonly AsyncLocal<TestTarget?> testTarget = new();
    /// <summary>
    /// Innermost open Exchange in the current async flow; Wait reads it to attach its entries to
    /// that exchange.
    /// </summary>
    private static readonly AsyncLocal<Exchange?> activeExchange = new();
    internal static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImportadorGeneral", "DiagnosticosParametrosV86");
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };
    internal enum Kind { Send, Response, Failure, RestoredHistory, Schedule, Admission, HttpHold }
    internal enum Operation { Unknown, Issued, Received, Folio, Verify, Download }
    internal enum Reason { None, NormalPolling, FailureBackoff, StoredHoldOriginUnknown, ExplicitResume, SharedBudgetHold, QueryBusy, AwaitingReceipt, TerminalOrReview, AdmissionAllowed, AdmissionHeld, BudgetLockBusy, GlobalQuota, RfcQuota, ServerRetryAfter, LocalHttpFallback, TurnPause }
    internal sealed record Parameters(Operation Operation, string? InitialLiteral, string? FinalLiteral, string? RequestType, string? DocumentState, string? DocumentType, string? ComplementRef, string? RequesterRef, string? EmitterRef, string? ReceiverRef, bool? RequesterIsEmitter, bool? RequesterIsReceiver, string? RequestRef, string? PackageRef, string? FolioRef, bool AdditionalAttributes, bool NestedFilters, bool InvalidAllowedValue);
    internal sealed record ResponseData(string? Code, string? RequestCode, string? State, string? RequestRef, string[] PackageRefs, bool PackageRefsTruncated);
    internal sealed record Timing(Reason Reason, DateTimeOffset? DueUtc, DateTimeOffset? LastResponseUtc, DateTimeOffset? StoredHoldUtc, DateTimeOffset? BudgetDueUtc, int? Checks, string? TrackingState, string? Code, string? RequestCode, int? RawState);
    internal sealed record Entry(int Version, string RunId, Kind Kind, DateTimeOffset TimestampUtc, string? OperationId, string JobRef, string QueryRef, string RequesterRef, Parameters? Parameters, ResponseData? Response, Timing? Timing, int? HttpStatus, double? DurationMs, bool? Completed, long DroppedBefore)
    {
        public string? FailureCode { get; init; }
    }
    /// <summary>
    /// The key is generated once per process and is never written out, so one value hashes the same
    /// within a run and differently in the next run.
    /// </summary>
    private static readonly Lazy<byte[]> key = new(() => RandomNumberGenerator.GetBytes(32));
    private static readonly string runId = Guid.NewGuid().ToString("N");
    private static readonly Lazy<BoundedWriter> writer = new(() => new BoundedWriter(DefaultFolder));
    private static readonly object snapshotGate = new();
    /// <summary>
    /// Last Timing emitted per job and query reference pair, used by Snapshot to suppress repeats.
    /// </summary>
    private static readonly Dictionary<string,Timing> snapshots = new(StringComparer.Ordinal);
    private static string? Ref(string domain,string? value)
    {
        // Null, empty or over-512-character values yield no reference rather than a hash.
        if (string.IsNullOrEmpty(value) || value.Length > 512) return null;
        // Request and folio GUIDs are normalised to lowercase hyphenated form, so braced or
        // uppercase spellings of one GUID hash identically; the domain prefix keeps equal strings
        // in different roles from matching.
        if ((domain is "request" or "folio") && Guid.TryParse(value,out var valid)) value = valid.ToString("D");
        return Convert.ToHexString(HMACSHA256.HashData(key.Value,Encoding.UTF8.GetBytes(domain+"\n"+value)));
    }
    private static Entry New(Kind kind, string? job = null, string? query = null, string? rfc = null) =>
        new(1,runId,kind,DateTimeOffset.UtcNow,null,Ref("job",job),Ref("query",query),Ref("rfc",rfc),null,null,null,null,null,null,0);
    /// <summary>
    /// True when no test target is set or the target has a sink; a target with a null sink disables
    /// all diagnostics in that flow.
    /// </summary>
    private static bool Enabled => testTarget.Value is not { Sink: null };
    private static void Emit(Entry entry)
    {
        try
        {
            var target=testTarget.Value;
            // With a test target present the disk writer is never touched, even when the sink is
            // null.
            if(target!=null) target.Sink?.Invoke(entry);
            else writer.Value.TryWrite(entry);
        }
        catch(Exception) { }
    }
    internal static IDisposable UseTestSink(Action<Entry> sink)
    {
        // The returned scope restores the previous target, so nested scopes must be disposed
        // innermost first.
        var previous=testTarget.Value; testTarget.Value=new TestTarget(sink);
        return new Scope(()=>testTarget.Value=previous);
    }
    private sealed class Scope(Action done):IDisposable{public void Dispose()=>done();}
    /// <summary>
    /// DTDs are rejected, no external resolution happens, and the document is capped at limit
    /// characters.
    /// </summary>
    private static XmlReader Reader(byte[] bytes,int limit)=>XmlReader.Create(new MemoryStream(bytes,false),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=limit,IgnoreWhitespace=true,CloseInput=true});
    /// <summary>
    /// Accepts one to six ASCII digits: "5000" passes, while "-1" or a seven-digit value becomes
    /// null.
    /// </summary>
    private static string? Number(string? value)=>value is { Length:>0 and <=6 } && value.All(char.IsAsciiDigit) ? value : null;
    /// <summary>
    /// Length 19 plus the exact pattern excludes offsets, fractional seconds and other layouts.
    /// </summary>
    private static string? LiteralDate(string? value)=>value is { Length:19 } && DateTime.TryParseExact(value,"yyyy-MM-dd'T'HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _) ? value : null;
    /// <summary>
    /// Ordinal and case-sensitive, so "cfdi" does not match "CFDI".
    /// </summary>
    private static string? Choice(string? value,params string[] allowed)=>allowed.Contains(value,StringComparer.Ordinal)?value:null;
    internal static Parameters? Project(byte[] payload)
    {
        try
        {
            // Payloads over 128 KiB are skipped, and the reader applies the same figure as a
            // character cap.
            if (payload.Length>131072) return null;
            using var reader=Reader(payload,131072); var document=System.Xml.Linq.XDocument.Load(reader);
            var soap=(System.Xml.Linq.XNamespace)"http://schemas.xmlsoap.org/soap/envelope/"; var sat=(System.Xml.Linq.XNamespace)"http://DescargaMasivaTerceros.sat.gob.mx";
            // The Body must hold exactly one element; a second makes SingleOrDefault throw, which
            // the catch turns into null.
            var operationElement=document.Root?.Name==soap+"Envelope"?document.Root.Element(soap+"Body")?.Elements().SingleOrDefault():null;
            if (operationElement?.Name.Namespace!=sat) return null;
            var operation=operationElement.Name.LocalName switch
            {
                "SolicitaDescargaEmitidos"=>Operation.Issued,
                "SolicitaDescargaRecibidos"=>Operation.Received,
                "SolicitaDescargaFolio"=>Operation.Folio,
                "VerificaSolicitudDescarga"=>Operation.Verify,
                "PeticionDescargaMasivaTercerosEntrada"=>Operation.Download,
                _=>Operation.Unknown
            };
            if (operation==Operation.Unknown) return null;
            // Download requests carry their attributes on peticionDescarga, and every other
            // operation carries them on solicitud.
            var row=operationElement.Element(sat+(operation==Operation.Download?"peticionDescarga":"solicitud"));
            if (row is null) return null; string? A(string name)=>row.Attribute(name)?.Value;
            var initial=LiteralDate(A("FechaInicial")); var final=LiteralDate(A("FechaFinal")); var requestType=Choice(A("TipoSolicitud"),"CFDI","Metadata"); var state=Choice(A("EstadoComprobante"),"Vigente","Cancelado","Todos"); var type=Choice(A("TipoComprobante"),"I","E","T","N","P"); var allowed=new[]{"FechaInicial","FechaFinal","TipoSolicitud","EstadoComprobante","TipoComprobante","Complemento","RfcSolicitante","RfcEmisor","RfcReceptor","IdSolicitud","IdPaquete","Folio"};
            // A present attribute that failed validation is already null in the projection, so
            // this flag is the only record that something was rejected.
            bool invalid=(A("FechaInicial")!=null&&initial==null)||(A("FechaFinal")!=null&&final==null)||(A("TipoSolicitud")!=null&&requestType==null)||(A("EstadoComprobante")!=null&&state==null)||(A("TipoComprobante")!=null&&type==null);
            string? requester=A("RfcSolicitante"),issuer=A("RfcEmisor"),receiver=A("RfcReceptor");
            // Issuer and receiver matches compare the raw RFCs before hashing and are null when
            // either side is missing; AdditionalAttributes flags any namespaced or unlisted
            // attribute, and NestedFilters flags any child element other than an XML-DSig
            // Signature.
            return new Parameters(operation,initial,final,requestType,state,type,Ref("complement",A("Complemento")),Ref("rfc",requester),Ref("rfc",issuer),Ref("rfc",receiver),requester==null||issuer==null?null:requester==issuer,requester==null||receiver==null?null:requester==receiver,Ref("request",A("IdSolicitud")),Ref("package",A("IdPaquete")),Ref("folio",A("Folio")),row.Attributes().Any(a=>!a.IsNamespaceDeclaration&&(a.Name.Namespace!=System.Xml.Linq.XNamespace.None||!allowed.Contains(a.Name.LocalName))),row.Elements().Any(e=>e.Name!=System.Xml.Linq.XName.Get("Signature","http://www.w3.org/2000/09/xmldsig#")),invalid);
        }
        catch(Exception) { return null; }
    }
    private static ResponseData? ProjectResponse(byte[] bytes)
    {
        try
        {
            // Responses are read as a stream with a 1 MiB character cap.
            using var reader=Reader(bytes,1048576); string? code=null,requestCode=null,state=null,request=null; var packages=new List<string>(); bool truncated=false;
            while(reader.Read()) if(reader.NodeType==XmlNodeType.Element&&reader.NamespaceURI=="http://DescargaMasivaTerceros.sat.gob.mx")
            {
                // Only elements with a numeric CodEstatus update the status fields, and a later
                // such element overwrites an earlier one.
                var status=Number(reader.GetAttribute("CodEstatus")); if(status is not null) { code=status; requestCode=Number(reader.GetAttribute("CodigoEstadoSolicitud")); state=Number(reader.GetAttribute("EstadoSolicitud")); request=Ref("request",reader.GetAttribute("IdSolicitud")); }
                // Reading stops at Paquete or AutenticaResult, so package or token content is not
                // parsed.
                if(reader.LocalName is "Paquete" or "AutenticaResult") break;
                // Each IdsPaquetes text is hashed; when a 257th appears, the list is marked
                // truncated and reading stops.
                if(reader.LocalName=="IdsPaquetes") { using var child=reader.ReadSubtree(); child.Read(); var raw=child.ReadElementContentAsString(); if(packages.Count>=256){truncated=true;break;} var package=Ref("package",raw); if(package!=null) packages.Add(package); }
            }
            return new ResponseData(code,requestCode,state,request,packages.ToArray(),truncated);
        }
        catch(Exception) { return null; }
    }
    internal sealed class Exchange : IDisposable
    {
        private readonly Exchange? previous; private Entry entry; private long started; private bool sent;
        /// <summary>
        /// Gives this exchange a fresh OperationId and pushes it as the active exchange,
        /// remembering the one it replaces.
        /// </summary>
        internal Exchange(string job) { entry=New(Kind.Send,job) with { OperationId=Guid.NewGuid().ToString("N") }; previous=activeExchange.Value; activeExchange.Value=this; }
        internal Entry Context=>entry;
        /// <summary>
        /// Emits a Failure entry if Send ran without End, then pops itself only if it is still the
        /// active exchange.
        /// </summary>
        public void Dispose() { End(null,null,false); if(ReferenceEquals(activeExchange.Value,this)) activeExchange.Value=previous; }
        /// <summary>
        /// Restarts the timestamp and stopwatch; the sent flag allows exactly one matching End.
        /// </summary>
        internal void Send(byte[] bytes) { try { entry=entry with { Parameters=Project(bytes),TimestampUtc=DateTimeOffset.UtcNow }; started=Stopwatch.GetTimestamp(); sent=true; Emit(entry); } catch(Exception) { } }
        /// <summary>
        /// Unlisted codes become NO_COMPLETADO; because the Send entry is already emitted, the code
        /// shows up only on the End entry.
        /// </summary>
        internal void Failure(string code) { try { entry=entry with { FailureCode=Choice(code,"CANCELADO","TIEMPO_AGOTADO","ERROR_RED","ERROR_LECTURA","RESPUESTA_INVALIDA","CONTEXTO_CERRADO","CONTEXTO_NO_VIGENTE","AUTENTICACION_RECHAZADA","HTTP_429","HTTP_503","HTTP_NO_EXITOSO","RESPUESTA_EXCESIVA")??"NO_COMPLETADO" }; } catch(Exception) { } }
        internal void End(byte[]? response,int? status,bool completed)
        {
            // Without a preceding Send nothing is emitted, and resetting sent makes a later
            // Dispose a no-op.
            try { if(!sent) return; sent=false;
                // Statuses outside 100–599 are dropped, and the duration is rounded to three
                // decimal milliseconds.
                Emit(entry with { Kind=completed?Kind.Response:Kind.Failure,TimestampUtc=DateTimeOffset.UtcNow,Response=response is null?null:ProjectResponse(response),HttpStatus=status is >=100 and <=599?status:null,DurationMs=Math.Round(Stopwatch.GetElapsedTime(started).TotalMilliseconds,3),Completed=completed });
            }
            catch(Exception) { }
        }
    }
    /// <summary>
    /// Returns null when diagnostics are disabled or construction fails, so callers must handle
    /// null.
    /// </summary>
    internal static Exchange? Begin(string job) { try { return Enabled ? new Exchange(job) : null; } catch(Exception) { return null; } }
    internal static void Snapshot(string job,SatDownloadQuery query,SatVerificationHistory? history,GeneralSatTrackingProgress progress,Reason reason)
    {
        try
        {
            if (!Enabled) return;
            var entry=New(Kind.RestoredHistory,job,query.CriteriaHash,query.RequesterRfc);
            // State is named only for defined enum values, and RawState is kept only in 0–9.
            var timing=new Timing(reason,progress.NextCheckUtc,progress.LastCheckUtc,history?.Latest?.RetryNotBeforeUtc,null,progress.Checks,Enum.IsDefined(progress.State)?progress.State.ToString():null,Number(progress.Code),Number(progress.RequestCode),progress.RawState is >=0 and <=9?progress.RawState:null);
            var entryKey=entry.JobRef+":"+entry.QueryRef;
            lock(snapshotGate)
            {
                // Timing is a record, so equality is by value; an unchanged snapshot for the same
                // pair emits nothing.
                if(snapshots.TryGetValue(entryKey,out var previous)&&previous==timing) return;
                // Clearing the whole cache at 2048 keys bounds memory, at the cost of re-emitting
                // unchanged snapshots afterwards.
                if(snapshots.Count>=2048) snapshots.Clear();
                snapshots[entryKey]=timing;
            }
            Emit(entry with { Timing=timing,Response=new ResponseData(Number(progress.Code),Number(progress.RequestCode),progress.RawState?.ToString(System.Globalization.CultureInfo.InvariantCulture),Ref("request",history?.RequestId),[],false) });
        }
        catch(Exception) { }
    }
    internal static void Wait(Kind kind,Reason reason,string query,string rfc,DateTimeOffset? due,DateTimeOffset? last=null,DateTimeOffset? stored=null,DateTimeOffset? budget=null,int? checks=null)
    {
        // Wait entries carry no job of their own, so they borrow OperationId and JobRef from the
        // active exchange when one exists.
        try{if(!Enabled)return;var entry=New(kind,null,query,rfc);var active=activeExchange.Value;if(active!=null)entry=entry with{OperationId=active.Context.OperationId,JobRef=active.Context.JobRef};
            Emit(entry with{Timing=new Timing(reason,due,last,stored,budget,checks,null,null,null,null)});}catch(Exception){}
    }
    internal sealed class BoundedWriter
    {
        /// <summary>
        /// Each file is capped at 1 MiB and all files together at 32 MiB.
        /// </summary>
        internal const int FileLimit=1048576,TotalLimit=32*1048576; private readonly Channel<Entry> queue; private readonly Task worker; private long dropped; private int stopped; internal long Dropped=>Interlocked.Read(ref dropped);
        internal BoundedWriter(string folder,int capacity=256)
        {
            // FullMode is Wait, but TryWrite returns false instead of waiting, so a full queue
            // turns writes into counted drops.
            queue=Channel.CreateBounded<Entry>(new BoundedChannelOptions(capacity){SingleReader=true,FullMode=BoundedChannelFullMode.Wait});
            // Suppressing flow keeps the worker from capturing AsyncLocal values, such as a test
            // target or active exchange, from whichever caller first created the writer.
            if(ExecutionContext.IsFlowSuppressed()) worker=Task.Run(()=>Run(folder));
            else { using var suppression=ExecutionContext.SuppressFlow(); worker=Task.Run(()=>Run(folder)); }
        }
        /// <summary>
        /// Each accepted entry carries the drop count so far, letting a reader detect gaps; once
        /// stopped, every write counts as dropped.
        /// </summary>
        internal void TryWrite(Entry entry){if(Volatile.Read(ref stopped)!=0||!queue.Writer.TryWrite(entry with{DroppedBefore=Dropped}))Interlocked.Increment(ref dropped);}
        /// <summary>
        /// Completing the writer lets ReadAllAsync end once the queue drains, and awaiting the
        /// worker waits for the final flush.
        /// </summary>
        internal async Task FinishAsync(){queue.Writer.TryComplete();await worker.ConfigureAwait(false);}
        private async Task Run(string folder)
        {
            FileStream? output=null,directoryLease=null;
            try
            {
                // The path is checked again after creation, so the folder is validated in the
                // state that actually exists.
                folder=SubmissionStoragePath.Check(folder);Directory.CreateDirectory(folder);SubmissionStoragePath.Check(folder);
                // The lock file with FileShare.None lets one writer own the folder; if it cannot
                // be opened, the exception stops this writer and later entries are counted as
                // dropped.
                directoryLease=new FileStream(SubmissionStoragePath.Check(Path.Combine(folder,"PARAM-V86.lock")),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
                long total=0;int files=0;
                // Existing files count toward both caps, and more than 32 files stops the writer
                // before anything is written.
                foreach(var file in Directory.EnumerateFiles(folder,"PARAM-V86-*.jsonl")){if(++files>32)return;total+=new FileInfo(SubmissionStoragePath.Check(file)).Length;}
                await foreach(var item in queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    var data=JsonSerializer.SerializeToUtf8Bytes(item,JsonOptions);
                    // A record too large for one file, or one that would pass the total cap, stops
                    // the writer for good rather than being skipped.
                    if(data.Length+1>FileLimit||total+data.Length+1>TotalLimit) return;
                    // Rolls to a new file when this line would push the current one past 1 MiB.
                    if(output==null||output.Length+data.Length+1>FileLimit)
                    {
                        if(output!=null) await output.DisposeAsync().ConfigureAwait(false);
                        if(++files>32) return;
                        var name=SubmissionStoragePath.Check(Path.Combine(folder,"PARAM-V86-"+DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".jsonl"));
                        // CreateNew fails rather than appending if the generated name already
                        // exists.
                        output=new FileStream(name,FileMode.CreateNew,FileAccess.Write,FileShare.Read,4096,FileOptions.Asynchronous);
                    }
                    await output.WriteAsync(data).ConfigureAwait(false);
                    await output.WriteAsync(new byte[]{(byte)'\n'}).ConfigureAwait(false);
                    // Flushing each line keeps the file made of complete JSON lines for concurrent
                    // readers.
                    await output.FlushAsync().ConfigureAwait(false);
                    total+=data.Length+1;
                }
            }
            catch(Exception){}
            finally
            {
                // Marking stopped, completing the channel and draining the queue ensures no entry
                // waits forever and every unwritten entry is counted in the drop total.
                Interlocked.Exchange(ref stopped,1);
                queue.Writer.TryComplete();
                while(queue.Reader.TryRead(out _))Interlocked.Increment(ref dropped);
                if(output!=null){try{await output.DisposeAsync().ConfigureAwait(false);}catch(Exception){}}
                if(directoryLease!=null){try{await directoryLease.DisposeAsync().ConfigureAwait(false);}catch(Exception){}}
            }
        }
    }
}
