/*
 * Drives the download stage of a job's queries. For each query whose verification lists packages,
 * it derives a per-package storage base path, writes a protected reservation before any transfer,
 * passes the received archive through a temporary file into a .zip, and saves a receipt beside it.
 * ReadPackage infers each package's state from which sidecar files exist (.attempt, .zip, .cfpk)
 * and whether their contents still match the query, request, requester and package id. A per-query
 * lease must be held before tracking is read or anything is written. Packages whose declared
 * attempt left no archive stay Unconfirmed and can be retried once, only with explicit
 * confirmation.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;
internal sealed class GeneralSatPackageCoordinator
{
 /// <summary>
 /// Optional entropy passed to DPAPI for reservations; a file protected with different entropy or
 /// by another user fails to unprotect, and ReadPackage then reports Damaged.
 /// </summary>
 private static readonly byte[] Purpose = "ControlCfdiFiscal.GeneralPackageAttempt.v1"u8.ToArray();
 private readonly GeneralSatJobStore store; private readonly string jobId;
 private readonly GeneralSatSubmissionCoordinator submissions;
 private readonly GeneralSatVerificationCoordinator tracking;
 private readonly Func<DateTimeOffset> utcNow;
 /// <summary>
 /// One receipt store per coordinator, used to write .cfpk receipts after an archive lands and to
 /// verify them when a package is read.
 /// </summary>
 private readonly EncryptedPackageReceiptStore receipts=new();
 /// <summary>
 /// Submission leasing and verification tracking are built over the same store and job id. The
 /// clock defaults to the system UTC time and can be replaced so attempt start and end times are
 /// predictable.
 /// </summary>
 internal GeneralSatPackageCoordinator(GeneralSatJobStore store,string jobId,Func<DateTimeOffset>? utcNow=null){this.store=store;this.jobId=jobId;submissions=new(store,jobId);tracking=new(store,jobId);this.utcNow=utcNow??(()=>DateTimeOffset.UtcNow);}
 /// <summary>
 /// The package id is hashed with SHA-256 and hex-encoded, so any id, whatever its characters or
 /// length, becomes a 64-character uppercase name under Packages/&lt;criteria hash&gt;. The
 /// combined path still goes through SubmissionStoragePath.Check.
 /// </summary>
 internal string PackageBase(SatDownloadQuery query,string packageId){string d=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(packageId)));return SubmissionStoragePath.Check(Path.Combine(store.Root,"Packages",query.CriteriaHash,d));}
 /// <summary>
 /// A path counts as present if the execution memory holds it or it exists on disk as a file or
 /// directory, so in-memory runs and disk runs share one state check.
 /// </summary>
 private static bool Present(string path)=>SatExecutionMemory.Exists(path)||File.Exists(path)||Directory.Exists(path);
 /// <summary>
 /// The reservation binding is a versioned, newline-separated record of criteria hash, request id,
 /// requester RFC and package id. A reservation made for any other combination will not compare
 /// equal.
 /// </summary>
 private static byte[] Binding(SatDownloadQuery query,SatVerificationHistory history,string packageId)=>Encoding.UTF8.GetBytes($"1\n{query.CriteriaHash}\n{history.RequestId}\n{history.RequesterRfc}\n{packageId}");
 /// <summary>
 /// With an execution memory the binding is stored as is. Otherwise it is DPAPI-protected for the
 /// current user and zeroed, and FileMode.CreateNew makes a second reservation at the same path
 /// fail with an IOException. Flush(true) pushes the reservation to disk before the transfer is
 /// allowed to start.
 /// </summary>
 private static void Reserve(string path,byte[] binding){var memory=SatExecutionMemory.Find(path);if(memory!=null){memory.Put(path,binding);return;}byte[] protectedBinding;try{protectedBinding=ProtectedData.Protect(binding,Purpose,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(binding);}using var destination=new FileStream(SubmissionStoragePath.Check(path),FileMode.CreateNew,FileAccess.Write,FileShare.None);destination.Write(protectedBinding);destination.Flush(true);}
 /// <summary>
 /// Compares in constant time and zeroes the caller's expected bytes in every case. On disk the
 /// persisted blob must be 1 to 65536 bytes; it is unprotected and then compared, and the plaintext
 /// copy is also zeroed. Any mismatch raises InvalidDataException.
 /// </summary>
 private static void ValidateReservation(string path,byte[] expected){var memory=SatExecutionMemory.Find(path);if(memory!=null){try{if(!CryptographicOperations.FixedTimeEquals(memory.Get<byte[]>(path),expected))throw new InvalidDataException();}finally{CryptographicOperations.ZeroMemory(expected);}return;}byte[]? unprotected=null;try{using var source=new FileStream(SubmissionStoragePath.Check(path),FileMode.Open,FileAccess.Read,FileShare.Read);if(source.Length<1||source.Length>65536)throw new InvalidDataException("Reserva de paquete incompatible.");byte[] persisted=new byte[(int)source.Length];source.ReadExactly(persisted);unprotected=ProtectedData.Unprotect(persisted,Purpose,DataProtectionScope.CurrentUser);if(!CryptographicOperations.FixedTimeEquals(unprotected,expected))throw new InvalidDataException("Reserva de otro paquete o solicitud.");}finally{CryptographicOperations.ZeroMemory(expected);if(unprotected!=null)CryptographicOperations.ZeroMemory(unprotected);}}
 private static GeneralSatPackageProgress Row(SatDownloadQuery q,string? id,GeneralSatPackageState state,string? path=null)=>new(q.CriteriaHash,q.Direction,q.Content,id,state,path);
 /// <summary>
 /// State rules: no reservation means Saved if an archive or receipt exists, otherwise Ready. A
 /// reservation with no archive is Unconfirmed. An archive with no receipt is Damaged. Saved
 /// requires the receipt to verify and to point to a recorded verification attempt.
 /// </summary>
 internal GeneralSatPackageProgress ReadPackage(SatDownloadQuery query,SatVerificationHistory history,string id)
 {
  try
  {
   string basePath=PackageBase(query,id);string attempt=SubmissionStoragePath.Check(basePath+".attempt");string archive=SubmissionStoragePath.Check(basePath+".zip");string file=SubmissionStoragePath.Check(basePath+".cfpk");
   if(!Present(attempt))return Row(query,id,Present(archive)||Present(file)?GeneralSatPackageState.Saved:GeneralSatPackageState.Ready);
   // A reservation written for another request, requester or package throws here, so it is
   // reported as Damaged rather than Unconfirmed.
   ValidateReservation(attempt,Binding(query,history,id));
   if(!Present(archive))return Row(query,id,GeneralSatPackageState.Unconfirmed);
   if(!Present(file))return Row(query,id,GeneralSatPackageState.Damaged);
   var saved=receipts.LoadAndVerify(file,history.RequestId,history.RequesterRfc,id,archive);
   // The receipt's verification completion time must equal a recorded attempt's CompletedUtc, and
   // that attempt's response must list this id under ordinal comparison. Otherwise the archive is
   // attributed to another verification.
   if(!history.Attempts.Any(a=>a.CompletedUtc==saved.VerificationCompletedUtc&&a.Response?.PackageIds.Contains(id,StringComparer.Ordinal)==true))throw new InvalidDataException("El paquete corresponde a otra verificación.");
   return Row(query,id,GeneralSatPackageState.Saved,archive);
  }catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException){return Row(query,id,GeneralSatPackageState.Damaged);}
 }
 internal byte[] ReadVerifiedArchive(SatDownloadQuery query,SatVerificationHistory history,string id)
 {
  // The file is opened first and kept open while the package state is re-checked. The size must be
  // above 0 and at most MaxPackageBytes, and the state must be Saved, before the whole archive is
  // read into memory.
  using var stream=new FileStream(SubmissionStoragePath.Check(PackageBase(query,id)+".zip"),FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length<=0||stream.Length>SatPackageResponseReader.MaxPackageBytes||ReadPackage(query,history,id).State!=GeneralSatPackageState.Saved)throw new InvalidDataException("El paquete ya no coincide con su registro.");byte[] archive=new byte[(int)stream.Length];stream.ReadExactly(archive);
  return archive;
 }
 /// <summary>
 /// Gives one row per listed package when packages are available, and one summary row per query
 /// otherwise. ReadPackage only inspects files and never downloads.
 /// </summary>
 internal IReadOnlyList<GeneralSatPackageProgress> ReadProgress()
 {
  List<GeneralSatPackageProgress> rows=new();
  foreach(var q in store.Open(jobId).Queries)
  {
   // If another holder has the query's lease, the query is shown as Busy without reading tracking,
   // and the lease taken here is released at the end of each iteration.
   using var lease=submissions.TryLease(q);if(lease==null){rows.Add(Row(q,null,GeneralSatPackageState.Busy));continue;}
   var tracked=tracking.Read(q);
   if(tracked.Progress.State==GeneralSatTrackingState.PackagesAvailable&&tracked.History!=null)foreach(var id in tracked.Progress.PackageIds)rows.Add(ReadPackage(q,tracked.History,id));
   else rows.Add(Row(q,null,tracked.Progress.State switch{GeneralSatTrackingState.Empty=>GeneralSatPackageState.NoPackages,GeneralSatTrackingState.Damaged=>GeneralSatPackageState.Damaged,GeneralSatTrackingState.Rejected or GeneralSatTrackingState.Expired or GeneralSatTrackingState.Error or GeneralSatTrackingState.NeedsReview=>GeneralSatPackageState.NeedsReview,_=>GeneralSatPackageState.AwaitingVerification}));
  }
  return rows.AsReadOnly();
 }
 internal async Task<IReadOnlyList<GeneralSatPackageProgress>> DownloadPendingAsync(Func<SatPackageDownloadContext,SatVerificationHistory,CancellationToken,Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>>>download,bool consentToUnencryptedArchives,CancellationToken cancellation=default)
 {
  ArgumentNullException.ThrowIfNull(download);
  // The caller's delegate gets no reserve callback, so the wrapper calls reserve itself just
  // before delegating. The reservation is thus always written before the caller's transfer begins,
  // and only the progress part of the cycle is returned.
  return (await DownloadCycleAsync((context,history,reserve,token)=>{reserve();return download(context,history,token);},consentToUnencryptedArchives,cancellation).ConfigureAwait(false)).Progress;
 }
 /// <summary>
 /// The authenticated transport receives the reserve action and decides when to call it.
 /// </summary>
 internal Task<GeneralSatPackageCycle> DownloadPendingAsync(GeneralSatAuthenticatedTransport transport,bool consentToUnencryptedArchives,CancellationToken cancellation=default){ArgumentNullException.ThrowIfNull(transport);return DownloadCycleAsync(transport.DownloadPreparedAsync,consentToUnencryptedArchives,cancellation);}
 private async Task<GeneralSatPackageCycle> DownloadCycleAsync(Func<SatPackageDownloadContext,SatVerificationHistory,Action,CancellationToken,Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>>>download,bool consentToUnencryptedArchives,CancellationToken cancellation)
 {
  // Keeps the first failure reported by a transport that never started, so later failures do not
  // overwrite it.
  string? beforeSend=null;
  foreach(var q in store.Open(jobId).Queries)
  {
   using var lease=submissions.TryLease(q);if(lease==null)continue;
   var tracked=tracking.Read(q);if(tracked.Progress.State!=GeneralSatTrackingState.PackagesAvailable||tracked.History==null)continue;
   foreach(var id in tracked.Progress.PackageIds)
   {
    // Only Ready packages are attempted, so anything already reserved, saved, unconfirmed or
    // damaged is skipped in this cycle.
    if(ReadPackage(q,tracked.History,id).State!=GeneralSatPackageState.Ready)continue;
    SatPackageDownloadContext? context=null;bool reservationStarted=false;string? path=null;
    bool reservationCompleted=false;
    // The reserve callback checks for cancellation before and after writing, and refuses a second
    // call. reservationStarted is set before the write, and reservationCompleted only after it
    // succeeds, so an interrupted write still counts as declared. If context creation fails with
    // I/O, access or argument errors, only this package is skipped.
    try{context=new SatPackageDownloadContext(q.CriteriaHash,tracked.History.RequestId,tracked.History.RequesterRfc,id,()=>{cancellation.ThrowIfCancellationRequested();if(reservationStarted)throw new InvalidOperationException("El paquete sólo permite una reserva por intento.");reservationStarted=true;Reserve(PackageBase(q,id)+".attempt",Binding(q,tracked.History,id));reservationCompleted=true;cancellation.ThrowIfCancellationRequested();});}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException){context?.Dispose();continue;}
    using(context)
    {path=PackageBase(q,id);ExperimentalExchangeResult<SatPackageDownloadAttempt> result;var start=utcNow().ToUniversalTime();
     // A plain InvalidOperationException before any reservation is treated as refused before
     // transport creation and the package stays Ready. Subclasses, or the same exception after
     // reservation, fall to the general handler. Cancellation and other failures record an outcome
     // and rethrow, ending the whole cycle. Once the reservation completed, the record uses a
     // fixed outcome text instead of the exception message.
     try{result=await download(context,tracked.History,context.Reserve,cancellation).ConfigureAwait(false);if(result.TransportStarted)RecordOutcome(path+".attempt.outcome",q,tracked.History,id,result.Failure,result.Failure??"Transporte sin fallo reportado.",start,utcNow());}catch(InvalidOperationException ex)when(ex.GetType()==typeof(InvalidOperationException)&&!reservationStarted){context.MarkAssertedBeforeTransportCreation();continue;}catch(OperationCanceledException)when(cancellation.IsCancellationRequested){RecordOutcome(path+".attempt.outcome",q,tracked.History,id,"OPERATION_CANCELED",reservationCompleted?SatCommandExecutionOutcome.CanceledAfterDeclarationForHistoricalNonRetry:"La operación se canceló antes de la declaración documental del descargador.",start,utcNow());throw;}catch(Exception ex){RecordOutcome(path+".attempt.outcome",q,tracked.History,id,"PACKAGE_ATTEMPT_FAILED",reservationCompleted?SatCommandExecutionOutcome.UnknownAfterDeclaration:ex.Message,start,utcNow());throw;}
     if(result.TransportStarted)
     {
      // A started transport must carry an attempt with a response; otherwise an exception leaves
      // the package reserved without an archive, which ReadPackage reports as Unconfirmed.
      SatPackageDownloadAttempt attempt=result.Value??throw new InvalidOperationException("Transporte sin paquete.");
      if(attempt.Response==null)throw new InvalidDataException("Sin paquete.");
      // The reservation is checked again after the transfer, so an archive is never stored under a
      // reservation that changed while the download ran.
      ValidateReservation(path+".attempt",Binding(q,tracked.History,id));
      // The archive goes to a .tmp created with CreateNew and is flushed to disk before it is
      // moved. The finally block removes any leftover .tmp, whether the move happened or an
      // exception was thrown.
      string temp=SubmissionStoragePath.Check(path+".tmp");try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await output.WriteAsync(attempt.Response.Archive,cancellation).ConfigureAwait(false);await output.FlushAsync(cancellation).ConfigureAwait(false);output.Flush(true);}
      // An existing .zip is never overwritten: the received bytes are zeroed and the cycle stops
      // with an IOException.
      if(!Present(path+".zip"))File.Move(temp,SubmissionStoragePath.Check(path+".zip"),false);else{CryptographicOperations.ZeroMemory(attempt.Response.Archive);throw new IOException("Paquete duplicado.");}
      }finally{if(File.Exists(temp))File.Delete(temp);}
      // The receipt binds request, requester, package id, archive path, completion time and
      // consent usage. It is written only when absent, so an earlier receipt is kept.
      if(!Present(path+".cfpk"))receipts.SaveReceipt(path+".cfpk",q.CriteriaHash,tracked.History.RequestId,tracked.History.RequesterRfc,id,path+".zip",attempt.Response.CompletedUtc,attempt.Response.ConsentUsage);
      CryptographicOperations.ZeroMemory(attempt.Response.Archive);
     }
     // A transport that never started (no authentication, remote wait) is reported as a failure
     // before sending instead of being recorded against the package.
     else beforeSend??=result.Failure;
    }
   }
  }
  // The cycle carries the first failure that stopped a transport before sending; unconfirmed
  // packages stay visible in the progress, so the caller can offer a confirmed retry.
  var progress=ReadProgress();return new GeneralSatPackageCycle(progress,beforeSend);
 }
 /// <summary>
 /// Outcome records are version 1 and carry UTC start and end times. They go to the execution
 /// memory when one covers the path, otherwise to protected storage.
 /// </summary>
 private static void RecordOutcome(string path,SatDownloadQuery q,SatVerificationHistory h,string id,string? code,string? failure,DateTimeOffset start,DateTimeOffset end)
 {
  var outcome=new PackageAttemptOutcome(1,q.CriteriaHash,h.RequestId,h.RequesterRfc,id,code,failure,start.ToUniversalTime(),end.ToUniversalTime());var memory=SatExecutionMemory.Find(path);if(memory!=null)memory.Put(path,outcome);else DocumentaryBatchStore.SaveProtected(path,outcome);
 }
 /// <summary>
 /// Single throws if the job has no query, or more than one, with the row's criteria hash.
 /// </summary>
 internal IReadOnlyList<GeneralSatPackageProgress>RecoverablePackages()=>ReadProgress().Where(row=>{if(row.State!=GeneralSatPackageState.Unconfirmed||row.PackageId==null)return false;var q=store.Open(jobId).Queries.Single(x=>x.CriteriaHash==row.CriteriaHash);var history=tracking.Read(q).History;return history!=null&&CanRecover(q,history,row.PackageId);}).ToArray();
 /// <summary>
 /// Any .retry, .cfpk or .zip disqualifies the package. With no outcome recorded it is recoverable.
 /// A recorded outcome must match version, query, request, requester and package, or
 /// InvalidDataException is thrown, and it is recoverable only when its code is null, meaning the
 /// transport started without reporting a failure.
 /// </summary>
 private bool CanRecover(SatDownloadQuery q,SatVerificationHistory h,string id){var path=PackageBase(q,id);if(Present(path+".retry")||Present(path+".cfpk")||Present(path+".zip"))return false;if(!Present(path+".attempt.outcome"))return true;var memory=SatExecutionMemory.Find(path);var outcome=memory!=null?memory.Get<PackageAttemptOutcome>(path+".attempt.outcome"):DocumentaryBatchStore.ReadProtected<PackageAttemptOutcome>(path+".attempt.outcome",4*1024*1024);if(outcome.Version!=1||outcome.CriteriaHash!=q.CriteriaHash||outcome.RequestId!=h.RequestId||outcome.Rfc!=h.RequesterRfc||outcome.PackageId!=id)throw new InvalidDataException("La evidencia pertenece a otro intento.");return outcome.Code==null;}
 internal Task<GeneralSatPackageCycle> RecoverUnconfirmedAsync(string criteriaHash,string packageId,bool confirmedLimitedRetry,GeneralSatAuthenticatedTransport transport,bool consentToUnencryptedArchives,CancellationToken cancellation=default)=>RecoverUnconfirmedCore(criteriaHash,packageId,confirmedLimitedRetry,transport.DownloadPreparedAsync,consentToUnencryptedArchives,cancellation);
 internal Task<GeneralSatPackageCycle> RecoverUnconfirmedAsync(string criteriaHash,string packageId,bool confirmedLimitedRetry,Func<SatPackageDownloadContext,SatVerificationHistory,CancellationToken,Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>>>download,bool consentToUnencryptedArchives,CancellationToken cancellation=default)=>RecoverUnconfirmedCore(criteriaHash,packageId,confirmedLimitedRetry,(c,h,reserve,t)=>{reserve();return download(c,h,t);},consentToUnencryptedArchives,cancellation);
 private async Task<GeneralSatPackageCycle> RecoverUnconfirmedCore(string criteriaHash,string packageId,bool confirmedLimitedRetry,Func<SatPackageDownloadContext,SatVerificationHistory,Action,CancellationToken,Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>>>download,bool consent,CancellationToken token)
 {
  // The caller must pass explicit confirmation; without it nothing is read or reserved.
  if(!confirmedLimitedRetry)throw new InvalidOperationException("Reintento no confirmado.");
  var q=store.Open(jobId).Queries.SingleOrDefault(x=>x.CriteriaHash==criteriaHash)??throw new InvalidOperationException("Exportación no encontrada.");using var lease=submissions.TryLease(q)??throw new InvalidOperationException("Exportación en curso.");var tracked=tracking.Read(q);var h=tracked.History??throw new InvalidDataException("Sin verificación.");
  // The package must still be Unconfirmed and still be listed by the current tracking progress.
  if(ReadPackage(q,h,packageId).State!=GeneralSatPackageState.Unconfirmed||!tracked.Progress.PackageIds.Contains(packageId,StringComparer.Ordinal))throw new InvalidOperationException("El paquete ya no está pendiente de confirmación.");
  // The reserve callback re-checks state and CanRecover just before writing. Because the .retry it
  // writes disqualifies CanRecover afterwards, each package gets at most one recovery.
  string path=PackageBase(q,packageId);using var context=new SatPackageDownloadContext(criteriaHash,h.RequestId,h.RequesterRfc,packageId,()=>{token.ThrowIfCancellationRequested();if(ReadPackage(q,h,packageId).State!=GeneralSatPackageState.Unconfirmed||!CanRecover(q,h,packageId))throw new InvalidDataException("Cambió la evidencia local.");Reserve(path+".retry",Binding(q,h,packageId));token.ThrowIfCancellationRequested();});
  // Outcomes overwrite the same .attempt.outcome record as the first attempt. Here the fixed
  // outcome texts depend on whether the context reports that transport started, not on the
  // reservation.
  var start=utcNow().ToUniversalTime();ExperimentalExchangeResult<SatPackageDownloadAttempt>result;try{result=await download(context,h,context.Reserve,token).ConfigureAwait(false);if(result.TransportStarted)RecordOutcome(path+".attempt.outcome",q,h,packageId,result.Failure,result.Failure??"Transporte sin fallo reportado.",start,utcNow());}catch(OperationCanceledException)when(token.IsCancellationRequested){RecordOutcome(path+".attempt.outcome",q,h,packageId,"OPERATION_CANCELED",context.TransportStarted?SatCommandExecutionOutcome.CanceledAfterDeclarationForHistoricalNonRetry:"La operación se canceló antes de la declaración documental del descargador.",start,utcNow());throw;}catch(Exception ex){RecordOutcome(path+".attempt.outcome",q,h,packageId,"PACKAGE_RETRY_FAILED",context.TransportStarted?SatCommandExecutionOutcome.UnknownAfterDeclaration:ex.Message,start,utcNow());throw;}
  if(result.TransportStarted){var attempt=result.Value!;if(attempt.Response==null)throw new InvalidDataException("Sin paquete.");ValidateReservation(path+".retry",Binding(q,h,packageId));
   string temp=SubmissionStoragePath.Check(path+".tmp");try{using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await output.WriteAsync(attempt.Response.Archive,token).ConfigureAwait(false);await output.FlushAsync(token).ConfigureAwait(false);output.Flush(true);}
   // Just before the move, the state must still be Unconfirmed and no receipt or archive may
   // exist; otherwise the bytes are zeroed and the temp file is removed by the finally block.
   if(ReadPackage(q,h,packageId).State!=GeneralSatPackageState.Unconfirmed||Present(path+".cfpk")||Present(path+".zip")){CryptographicOperations.ZeroMemory(attempt.Response.Archive);throw new IOException("Paquete duplicado.");}
   File.Move(temp,SubmissionStoragePath.Check(path+".zip"),false);}finally{if(File.Exists(temp))File.Delete(temp);}receipts.SaveReceipt(path+".cfpk",q.CriteriaHash,h.RequestId,h.RequesterRfc,packageId,path+".zip",attempt.Response.CompletedUtc,attempt.Response.ConsentUsage);CryptographicOperations.ZeroMemory(attempt.Response.Archive);}
  // Only a transport that never started passes its failure back in the cycle; a started transfer
  // reports through the progress rows.
  var progress=ReadProgress();return new GeneralSatPackageCycle(progress,result.TransportStarted?null:result.Failure);
 }
}
/// <summary>
/// Fixed outcome texts recorded once a package reservation was declared, so the record never
/// carries exception text and tells the attempt apart from one that never reached the downloader.
/// </summary>
internal static class SatCommandExecutionOutcome
{
 /// <summary>
 /// Used when cancellation arrives after the reservation completed in a normal cycle, or after the
 /// transport started in a recovery.
 /// </summary>
 internal const string CanceledAfterDeclarationForHistoricalNonRetry="La operación se canceló después de declarar la descarga; se conserva como intento histórico y no se reintenta automáticamente.";
 /// <summary>
 /// Used for any other failure under the same conditions, in place of the exception message.
 /// </summary>
 internal const string UnknownAfterDeclaration="La descarga falló después de declararse; se desconoce si el SAT entregó el paquete y no se reintenta automáticamente.";
}
