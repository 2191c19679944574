/*
 * Stores and checks batches of SAT download jobs for several RFCs, and publishes the output of
 * finished jobs. A batch is serialized to JSON, encrypted with Windows DPAPI for the current user,
 * prefixed with a four-byte CGB1 header and written through a partial file. If SatExecutionMemory
 * already tracks the job folder, the batch is stored there instead. Open reverses that path, and
 * both directions run Validate, which ties every entry to a primary job in the job folder and
 * requires one shared period. The output class builds each RFC's destination folder, runs the
 * Excel coordinator, and turns its result into Spanish summaries and cause lists.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Services;
/// <summary>
/// ToString returns fixed text, so printing or logging a batch never shows its paths or RFCs.
/// </summary>
internal sealed record GeneralSatBatchSaved(int Version, string JobFolder, string OutputFolder,
 GeneralSatBatchEntry[] Entries, GeneralSatBatchPublication[]? Publications = null)
{public override string ToString()=>"Lote local cifrado (datos omitidos)"; }
/// <summary>
/// Validate requires each record's Rfc to match an entry and to appear only once, and its
/// RecoveryPath to end in .cfoperacion.
/// </summary>
internal sealed record GeneralSatBatchPublication(string Rfc,string RecoveryPath)
{
 public bool? Complete{get;init;}
 public int PendingQueries{get;init;}
 public int ReviewQueries{get;init;}
 public int PublishedXml{get;init;}
 public string? ExcelPath{get;init;}
 public string? Stamp{get;init;}
 public bool NeedsLocalReview{get;init;}
}
internal static class GeneralSatBatchStore
{
 /// <summary>
 /// This is passed to DPAPI as entropy, so data protected with other entropy, or by another Windows
 /// user, will not unprotect here.
 /// </summary>
 static readonly byte[] Purpose="ImportadorGeneral.SatBatch.v1"u8.ToArray();
 /// <summary>
 /// This byte cap applies both to the plaintext JSON and to the whole file. The encrypted payload
 /// may use at most Limit-4 bytes, so that payload plus header stays within the size Open accepts.
 /// </summary>
 const int Limit=128*1024;
 internal static string DefaultFolder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ImportadorGeneral","LotesSAT");
 internal static string SaveNew(GeneralSatBatchSaved batch,string folder)
 {
  // When an execution memory exists for the job folder, the batch is stored through it as
  // active.cgb, and no encrypted file is written to folder.
  Validate(batch);var active=SatExecutionMemory.Find(batch.JobFolder);if(active!=null)
  {
   var current=Path.Combine(batch.JobFolder,"active.cgb");active.Put(current,batch,true);return current;
  }
  folder=SubmissionStoragePath.Check(folder);Directory.CreateDirectory(folder);
  // The GUID keeps names unique even when two saves fall within the same second.
  var target=SubmissionStoragePath.Check(Path.Combine(folder,"Lote-V79-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".cgb"));
  var json=JsonSerializer.SerializeToUtf8Bytes(batch);byte[] protected_;
  // The plaintext JSON is zeroed whether the size check throws or encryption succeeds.
  try{if(json.Length>Limit)throw new InvalidDataException("Lote demasiado grande.");protected_=ProtectedData.Protect(json,Purpose,DataProtectionScope.CurrentUser);}
  finally{CryptographicOperations.ZeroMemory(json);}
  if(protected_.Length>Limit-4)throw new InvalidDataException("Lote cifrado demasiado grande.");
  var temp=target+".partial";bool ownsTemp=false;
  try
  {
   // ownsTemp is set as soon as CreateNew succeeds, so a failed write deletes only the partial
   // file this call created. CreateNew never reuses an existing partial file.
   using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){ownsTemp=true;stream.Write("CGB1"u8);stream.Write(protected_);stream.Flush(true);}
   // The move does not overwrite, so a name collision throws instead of replacing a saved batch.
   // Clearing ownsTemp after the move keeps the finally block from deleting the published file.
   SubmissionStoragePath.Check(target);File.Move(temp,target,false);ownsTemp=false;return target;
  }
  finally{if(ownsTemp)File.Delete(temp);}
 }
 internal static GeneralSatBatchSaved Open(string path)
 {
  // A batch tracked by execution memory is read from there, which skips the extension, header and
  // decryption steps but not Validate.
  path=SubmissionStoragePath.Check(path);var active=SatExecutionMemory.Find(path);
  if(active!=null){var current=active.Get<GeneralSatBatchSaved>(path);Validate(current);return current;}
  if(!Path.GetExtension(path).Equals(".cgb",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Elige un lote .cgb.");
  using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  // The smallest possible file is five bytes: the header plus at least one encrypted byte.
  if(stream.Length<5||stream.Length>Limit)throw new InvalidDataException("Lote incompleto o demasiado grande.");
  var data=new byte[(int)stream.Length];stream.ReadExactly(data);
  if(!data.AsSpan(0,4).SequenceEqual("CGB1"u8))throw new InvalidDataException("Formato de lote incompatible.");
  byte[] json;
  // A wrong key or Windows account raises CryptographicException, which is rethrown as
  // InvalidDataException, the type every other format failure here uses.
  try{json=ProtectedData.Unprotect(data[4..],Purpose,DataProtectionScope.CurrentUser);}
  catch(CryptographicException){throw new InvalidDataException("Lote dañado o protegido por otra cuenta Windows.");}
  try
  {
   // Unknown JSON properties are rejected rather than ignored. A literal null still fails in
   // Validate, because batch?.Version is then null and not 1.
   var batch=JsonSerializer.Deserialize<GeneralSatBatchSaved>(json,new JsonSerializerOptions{UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow});
   Validate(batch!);return batch!;
  }
  catch(JsonException){throw new InvalidDataException("Contenido del lote incompatible.");}
  finally{CryptographicOperations.ZeroMemory(json);}
 }
 internal static void Validate(GeneralSatBatchSaved batch)
 {
  // For example, three entries with RFCs A, B and A give two distinct values against a length of
  // three and are rejected.
  if(batch?.Version!=1 || batch.Entries is null || batch.Entries.Length is <1 or >10 ||
     batch.Entries.Any(e=>e==null) || batch.Entries.Select(e=>e.Rfc).Distinct(StringComparer.Ordinal).Count()!=batch.Entries.Length)
   throw new InvalidDataException("El lote debe contener de 1 a 10 RFC distintos.");
  var publications=batch.Publications;
  if(publications!=null&&(publications.Any(p=>p==null||!batch.Entries.Any(e=>e.Rfc==p.Rfc)||string.IsNullOrWhiteSpace(p.RecoveryPath)||!Path.GetExtension(p.RecoveryPath).Equals(".cfoperacion",StringComparison.OrdinalIgnoreCase))||
     publications.Select(p=>p.Rfc).Distinct(StringComparer.Ordinal).Count()!=publications.Length))throw new InvalidDataException("Registros de publicación del lote incompatibles.");
  // OutputFolder is only path-checked. JobFolder must also exist, because each entry's job is
  // opened from it.
  SubmissionStoragePath.Check(batch.OutputFolder);var safeJob=SubmissionStoragePath.Check(batch.JobFolder);if(!Directory.Exists(safeJob))throw new InvalidDataException("No se encontró la carpeta de trabajos del lote.");
  var store=new GeneralSatJobStore(safeJob);GeneralSatSavedJob? first=null;
  foreach(var entry in batch.Entries)
  {
   SatDownloadQuery.ValidateRfc(entry.Rfc);var job=store.OpenPrimary(entry.JobId,true);
   // Each job must belong to its entry's RFC and contain only CFDI queries without a folio.
   if(job.Queries[0].RequesterRfc!=entry.Rfc || job.Queries.Any(q=>q.Content!=SatDownloadContent.Cfdi || q.Folio!=null))throw new InvalidDataException("Los trabajos del lote no corresponden a sus RFC o XML.");
   // Every job is compared with the first one, so the batch shares one requested range, first
   // query start, last query end and calendar zone.
   if(first!=null&&(job.RequestedFrom!=first.RequestedFrom || job.RequestedThrough!=first.RequestedThrough || job.Queries[0].Interval.Start!=first.Queries[0].Interval.Start || job.Queries[^1].Interval.End!=first.Queries[^1].Interval.End || job.CalendarZone!=first.CalendarZone))
    throw new InvalidDataException("El periodo debe ser común a todos los RFC del lote.");
   first??=job;
   // Empty certificate and key paths are allowed together. Setting either one requires .cer and
   // .key extensions on both, so supplying only one of them is rejected.
   if(entry.CertificatePath.Length!=0||entry.KeyPath.Length!=0){SubmissionStoragePath.Check(entry.CertificatePath);SubmissionStoragePath.Check(entry.KeyPath);
    if(!Path.GetExtension(entry.CertificatePath).Equals(".cer",StringComparison.OrdinalIgnoreCase)||
       !Path.GetExtension(entry.KeyPath).Equals(".key",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Rutas de e.firma incompatibles.");}
  }
 }
}
internal static class GeneralSatBatchOutput
{
 internal static string FolderFor(string root,GeneralSatSavedJob job)
 {
  var rfc=job.Queries[0].RequesterRfc;SatDownloadQuery.ValidateRfc(rfc);
  // A range inside one calendar month uses the organized month folder. Any other range goes under
  // root, RFC and Paquetes, in a folder named by both ends in yyyyMMdd form, joined by a hyphen.
  var folder=job.RequestedFrom.Year==job.RequestedThrough.Year&&job.RequestedFrom.Month==job.RequestedThrough.Month
   ? OrganizedOutputService.MonthFolder(root,rfc,job.RequestedFrom.Year,job.RequestedFrom.Month)
   : SubmissionStoragePath.Check(Path.Combine(root,rfc,"Paquetes",job.RequestedFrom.ToString("yyyyMMdd")+"-"+job.RequestedThrough.ToString("yyyyMMdd")));
  Directory.CreateDirectory(folder);return SubmissionStoragePath.Check(folder);
 }
 internal static string Export(GeneralSatJobStore store,string jobId,string root,CancellationToken cancellation,bool generatePdf=false,string? protectedFolder=null)
 {
  return Publish(store,jobId,root,cancellation,generatePdf,protectedFolder).FirstExcel;
 }
 internal static OrganizedOutputResult Publish(GeneralSatJobStore store,string jobId,string root,CancellationToken cancellation,bool generatePdf=false,string? protectedFolder=null,bool allowPartial=false)
 {
  var coordinator=new GeneralSatExcelCoordinator(store,jobId);
  var start=coordinator.ReadAvailability();
  // The availability read before the export gates it, and its summary and next action become the
  // exception message.
  if(!start.CanExport)throw new InvalidOperationException(start.Summary+"\n"+start.NextAction);
  // This validates the RFC and creates the destination folder before the export starts.
  FolderFor(root,store.Open(jobId));
  cancellation.ThrowIfCancellationRequested();
  var result=new GeneralSatExcelCoordinator(store,jobId).ExportOrganized(root,cancellation,generatePdf,protectedFolder);
  if(result.WasCancelled)throw new OperationCanceledException(cancellation);
  // A result that needs review still succeeds if it is a confirmed empty report or the caller
  // allows partial output; otherwise its summary is thrown.
  if(result.NeedsReview&&!ConfirmedZeroReport(start,result)&&!allowPartial)throw new InvalidDataException(result.Summary);
  return result;
 }
 /// <summary>
 /// For example, 4 queries that are all empty, 0 saved packages, 0 documents and 1 delivery for 1
 /// part with an Excel path and no errors return true. A missing or failed part returns false.
 /// </summary>
 internal static bool ConfirmedZeroReport(SatExportAvailability availability,OrganizedOutputResult result)
  => availability.Queries>0 && availability.EmptyQueries==availability.Queries && availability.SavedPackages==0 &&
     result.SelectedDocuments==0 && result.AvailableXml==0 && result.RejectedEntries==0 && result.OutsideSelection==0 &&
     result.Error==null && !result.WasCancelled && result.Deliveries.Count==result.TotalParts &&
     result.Deliveries.All(p=>p.ExcelPath!=null && p.Error==null && p.Pdf?.Cancelled!=true);
 internal static string Describe(OrganizedOutputResult result)
 {
  // When XML is available, the message gives the unique and new counts and every delivery's XML
  // folder.
  if(result.AvailableXml!=0)
  {
   var excelText=$"XML únicos disponibles: {result.AvailableXml} ({result.NewXml} nuevos); Excel creado. XML en: ";
   var folders=string.Join("; ",result.Deliveries.Select(d=>d.XmlFolder));
   return excelText+folders+(PdfNote(result)is string pdf?" "+pdf:"");
  }
  return "0 XML publicados; reporte sin CFDI. Revisa RFC, periodo y cobertura; no representa una descarga de XML.";
 }
 internal static string? PdfNote(OrganizedOutputResult result)
  => result.LimitedPdf!=0
   ? result.LimitedPdf+" PDF con nota de revisión (por ejemplo, REP con diferencia de redondeo); el detalle está en la hoja Instrucciones del Excel."
   : null;
 /// <summary>
 /// This matches the text that PdfNote appends after the count.
 /// </summary>
 internal const string PdfNoteText=" PDF con nota de revisión";
 internal const string EvidenceIssue="no se pudo comprobar el Excel, los XML o los PDF guardados.";
 internal static string Issue(OrganizedOutputResult r)
 {
  // PDF items are flattened across deliveries; deliveries without PDF data add none.
  var pdf=r.Deliveries.SelectMany(d=>d.Pdf!=null?d.Pdf.Items:Enumerable.Empty<PdfItem>()).ToArray();
  var causes=new List<string>();
  if(r.WasCancelled)causes.Add("la operación se detuvo antes de terminar");
  // Trailing periods are trimmed, so the final join adds exactly one.
  if(r.Error!=null)causes.Add(r.Error.Trim().TrimEnd('.'));
  // Only the first delivery error is reported.
  if(r.Deliveries.FirstOrDefault(d=>d.Error!=null)is {} delivery)causes.Add(delivery.Error!.Trim().TrimEnd('.'));
  if(r.XmlConflicts>0)causes.Add($"XML con el mismo UUID y contenido distinto: {r.XmlConflicts}");
  if(r.RejectedEntries>0)causes.Add($"archivos del paquete que no se pudieron leer: {r.RejectedEntries}");
  if(r.OutsideSelection>0)causes.Add($"CFDI fuera del RFC o del periodo: {r.OutsideSelection}");
  // For example, 12 selected documents with 9 available report 3 XML still to save.
  if(r.SelectedDocuments>r.AvailableXml)causes.Add($"XML que faltan por guardar: {r.SelectedDocuments-r.AvailableXml}");
  if(r.Deliveries.Count<r.TotalParts)causes.Add($"meses que faltan por guardar: {r.TotalParts-r.Deliveries.Count}");
  int pdfError=pdf.Count(x=>x.Status=="Error"),pdfKept=pdf.Count(x=>x.Status=="Omitido");
  if(pdfError>0)causes.Add($"PDF que no se pudieron generar: {pdfError}");
  if(pdfKept>0)causes.Add($"PDF que ya existían en la carpeta sin origen comprobable (se conservaron): {pdfKept}");
  // If nothing was selected and no other cause applies, the package itself is described as empty.
  if(r.SelectedDocuments==0&&causes.Count==0)causes.Add("el paquete no contiene CFDI de este RFC y periodo");
  // If no cause applies, the generic evidence message is returned instead of an empty string.
  return causes.Count>0?string.Join("; ",causes)+".":EvidenceIssue;
 }
}
