/*
 * Stores and reloads the accepted receipt for a submission journal, so a later call can rebuild
 * the matching SatVerificationRequest. Save checks the exchange result against the request
 * context. If a SatExecutionMemory is registered for the journal's receipt path, Save keeps the
 * record in memory; otherwise it writes the record, encrypted with DPAPI for the current Windows
 * user, to that path plus ".receipt". Load follows the same two routes and rejects any record
 * whose journal hash or requester RFC no longer matches.
 */
using System; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text.Json; using System.Xml.Linq; using ControlCfdiFiscal.Core; namespace ControlCfdiFiscal.Services; internal sealed class EncryptedSubmissionReceiptStore
{
 /// <summary>
 /// Passed to DPAPI as optional entropy, so Load must supply the same bytes; changing this string
 /// makes existing receipt files unreadable.
 /// </summary>
 private static readonly byte[] Purpose=System.Text.Encoding.UTF8.GetBytes("ControlCfdiFiscal.SubmissionReceipt.v1");
 /// <summary>
 /// Limit is 32768 bytes and caps the whole file, including the 4-byte "CFR1" header; Load accepts
 /// Version 1 only.
 /// </summary>
 private const int Limit=32*1024; sealed record Record(int Version,string JournalHash,string RequestId,string Rfc,DateTimeOffset StartedUtc,DateTimeOffset CompletedUtc);
 /// <summary>
 /// Stored in every record and compared on Load, so a receipt only loads against a journal that
 /// yields the same hash.
 /// </summary>
 private static string HashJournal(SubmissionAttemptJournal journal,SatMassDownloadRequest context)=>journal.ReadValidatedHash(context);
 internal void Save(SubmissionAttemptJournal journal,SatMassDownloadRequest context,ExperimentalExchangeResult<ExperimentalSubmission> result)
 {
  // The requester RFC is the RfcSolicitante attribute of the context body's single child element,
  // and Single throws unless there is exactly one.
  ArgumentNullException.ThrowIfNull(result); var receipt=result.Value?.Receipt; if(result.Failure!=null||result.Value?.Verification==null||receipt?.Code!="5000") throw new InvalidDataException("No hay acuse aceptado utilizable para recuperar seguimiento."); var requester=context.CreateUnsignedBody().Elements().Single().Attribute("RfcSolicitante")?.Value;
  if(receipt.RequesterRfc!=requester||receipt.RequestId==null) throw new InvalidDataException("Acuse ajeno o incompleto.");
  // The request rebuilt from the receipt must deep-equal the result's verification body, so the
  // stored RequestId and RFC are exactly what the follow-up sends.
  if(!XNode.DeepEquals(new SatVerificationRequest(receipt.RequestId,receipt.RequesterRfc).CreateUnsignedBody(),result.Value.Verification.CreateUnsignedBody())) throw new InvalidDataException("Seguimiento incompatible con el acuse.");
  if(result.StartedUtc==default||result.CompletedUtc<result.StartedUtc) throw new InvalidDataException("Fechas de intento incompatibles.");
  var record=new Record(1,HashJournal(journal,context),receipt.RequestId,receipt.RequesterRfc,result.StartedUtc,result.CompletedUtc); var memory=SatExecutionMemory.Find(journal.PathForReceipt);
  // In memory mode the receipt also goes to the shared accepted-request store, and no file is
  // written.
  if(memory!=null){new AcceptedSatRequestStore(memory.SharedRoot).Save(context.Query,receipt,result.CompletedUtc);memory.Put(journal.PathForReceipt+".receipt",record);return;}
  // The plaintext JSON is wiped whether or not Protect succeeds.
  var raw=JsonSerializer.SerializeToUtf8Bytes(record); byte[] encrypted; try{encrypted=ProtectedData.Protect(raw,Purpose,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(raw);}
  // Ciphertext above 32764 bytes would push the file past Limit and fail Load. The file is written
  // under a unique partial name, flushed, then moved without overwrite, so an existing receipt is
  // never replaced; the finally block removes the partial file if the move fails.
  if(encrypted.Length>Limit-4) throw new InvalidDataException("Acuse excesivo.");var path=journal.PathForReceipt+".receipt";SubmissionStoragePath.Check(path);var partial=path+"."+Guid.NewGuid().ToString("N")+".partial";var partialExists=false;try
  {using(var stream=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){partialExists=true;stream.Write("CFR1"u8);stream.Write(encrypted);stream.Flush(true);}File.Move(partial,path,false);partialExists=false;}
  finally{if(partialExists) File.Delete(partial);}
 }
 internal SatVerificationRequest Load(SubmissionAttemptJournal journal,SatMassDownloadRequest context)
 {
  // The memory route checks only the journal hash and the RFC before rebuilding the request.
  var hash=HashJournal(journal,context); var memory=SatExecutionMemory.Find(journal.PathForReceipt); if(memory!=null){var record=memory.Get<Record>(journal.PathForReceipt+".receipt"); if(record.JournalHash!=hash||record.Rfc!=context.CreateUnsignedBody().Elements().Single().Attribute("RfcSolicitante")?.Value) throw new InvalidDataException(); return new(record.RequestId,record.Rfc);}
  // Five bytes is the minimum: the four header bytes plus at least one byte of ciphertext.
  SubmissionStoragePath.Check(journal.PathForReceipt+".receipt"); using var file=File.OpenRead(journal.PathForReceipt+".receipt"); if(file.Length<5||file.Length>Limit) throw new InvalidDataException("Acuse incompleto o incompatible.");
  var bytes=new byte[(int)file.Length];file.ReadExactly(bytes);if(!bytes.AsSpan(0,4).SequenceEqual("CFR1"u8)) throw new InvalidDataException("Formato de acuse incompatible.");byte[] decrypted;
  // Unprotect fails for another Windows account, different entropy or altered bytes.
  try{decrypted=ProtectedData.Unprotect(bytes.AsSpan(4).ToArray(),Purpose,DataProtectionScope.CurrentUser);}catch(CryptographicException){throw new InvalidDataException("Acuse dañado o protegido por otra cuenta Windows. No reenviar automáticamente.");}
  // Unknown JSON properties are rejected, and the decrypted bytes are zeroed on every exit path.
  try{var record=JsonSerializer.Deserialize<Record>(decrypted,new JsonSerializerOptions{UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow}); var requester=context.CreateUnsignedBody().Elements().Single().Attribute("RfcSolicitante")?.Value; if(record==null||record.Version!=1||record.JournalHash!=hash||record.Rfc!=requester||record.StartedUtc==default||record.CompletedUtc<record.StartedUtc) throw new InvalidDataException("Acuse no corresponde al registro previo o es inconsistente.");return new(record.RequestId,record.Rfc);}catch(JsonException){throw new InvalidDataException("Contenido de acuse incompatible.");}finally{System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted);}
 }
}
