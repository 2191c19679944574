/*
 * Coordinates delivery of downloaded XML for each root and job pair. A process-wide dictionary
 * keyed "root|job" hands out one session per pair. Each session serializes work through a
 * single-slot semaphore, tracks whether a delivery is running and which source was last offered
 * automatically, and remembers the last local receipt under a lock. Static helpers decide when
 * results may be offered and build the batch progress message.
 */
using System.Collections.Concurrent;

namespace ControlCfdiFiscal.Services;

internal sealed record SatLocalDeliveryReceipt(string Source,string Root,string? ExcelPath,
    string? RecoveryPath,int Xml,bool Complete,bool Pdf);

internal sealed class SatXmlDeliverySession
{
    internal SemaphoreSlim WorkGate{get;}=new(1,1);bool active;string? offered;
    SatLocalDeliveryReceipt? receipt;
    internal async Task<IDisposable> AcquireWorkAsync(CancellationToken token)
    {await WorkGate.WaitAsync(token).ConfigureAwait(false);return new WorkLease(WorkGate);}
    /// <summary>
    /// Interlocked.Exchange makes repeated Dispose calls release the gate only once.
    /// </summary>
    sealed class WorkLease(SemaphoreSlim gate):IDisposable{
        SemaphoreSlim gate=gate;int released;
        public void Dispose(){if(Interlocked.Exchange(ref released,1)==0)gate.Release();}}
    static readonly ConcurrentDictionary<string,SatXmlDeliverySession>sessions=new(StringComparer.OrdinalIgnoreCase);
    readonly object sync=new();
    /// <summary>
    /// Removes every job entry under the root, matched case-insensitively; sessions that callers
    /// already hold keep working but are no longer shared.
    /// </summary>
    internal static void Forget(string root)
    {foreach(string key in sessions.Keys.Where(k=>k.StartsWith(root+"|",StringComparison.OrdinalIgnoreCase)))
            sessions.TryRemove(key,out _);}
    /// <summary>
    /// Keys compare case-insensitively, so differently cased roots or jobs share one session.
    /// </summary>
    internal static SatXmlDeliverySession For(string root,string job)=>
        sessions.GetOrAdd(root+"|"+job,_=>new SatXmlDeliverySession());
    /// <summary>
    /// If waiting is cancelled, nothing was acquired and nothing is released; once acquired, the
    /// gate is released even when the cycle throws.
    /// </summary>
    internal static async Task<GeneralSatWorkflowResult> GuardCycle(SemaphoreSlim gate,
        Func<CancellationToken,Task<GeneralSatWorkflowResult>>cycle,CancellationToken token)
    {await gate.WaitAsync(token).ConfigureAwait(false);try{return await cycle(token).ConfigureAwait(false);}
        finally{gate.Release();}}
    internal bool TryBegin(string source,bool automatic)
    {lock(sync){if(active||automatic&&offered==source)return false;
            active=true;if(automatic)offered=source;return true;}}
    internal void Offered(string source){lock(sync)offered=source;}
    internal void End(){lock(sync)active=false;}
    /// <summary>
    /// Returns the remembered receipt only when it belongs to the requested source.
    /// </summary>
    internal SatLocalDeliveryReceipt?Receipt(string source)
    {lock(sync)return receipt?.Source==source?receipt:null;}
    internal void Remember(SatLocalDeliveryReceipt value){lock(sync)receipt=value;}
    /// <summary>
    /// All on an empty sequence is true, so a finished result with no CFDI tracking or package
    /// entries also counts as a confirmed zero.
    /// </summary>
    internal static bool ConfirmedZero(GeneralSatWorkflowResult state)=>
        state.XmlLocallyFinished&&state.Tracking.Where(p=>p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi)
            .All(p=>p.State==GeneralSatTrackingState.Empty&&p.CfdiCount==0)&&
        state.Packages.Where(p=>p.Content==ControlCfdiFiscal.Core.SatDownloadContent.Cfdi)
            .All(p=>p.State==GeneralSatPackageState.NoPackages);
    /// <summary>
    /// Offering needs no rejected files and no issue, plus either at least one XML or a confirmed
    /// zero result.
    /// </summary>
    internal static bool CanOffer(GeneralSatWorkflowResult state,SatLocalXmlCount count)=>
        state.XmlLocallyFinished&&count is{Xml:int xml,Rejected:0,Issue:null}&&(xml>0||ConfirmedZero(state));

    internal static bool CanAutoPublishBatch(GeneralSatWorkflowResult state,SatExportAvailability availability)=>
        availability.CanExport;
    internal static GeneralSatBatchProgress MergeBatch(GeneralSatBatchProgress progress,
        SatPublicationOutcome? outcome=null,bool queued=false)
    {
        // A complete XML batch is marked locally complete before the publication outcome is
        // merged.
        var final=SatPublicationQueue.Merge(progress.XmlComplete?progress with{LocalComplete=true}:progress,outcome,queued);
        // The note is appended only when metadata work remains, e.g. 2 pending and 1 for review
        // adds "pendiente: 2; por revisar: 1."
        return final.PendingMetadataQueries+final.ReviewMetadataQueries==0?final:
            final with{Message=final.Message+$" Metadata complementaria pendiente: {final.PendingMetadataQueries}; por revisar: {final.ReviewMetadataQueries}."};
    }
}
