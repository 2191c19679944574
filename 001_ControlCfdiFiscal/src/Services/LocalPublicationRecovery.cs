/*
 * Splits a documentary batch into month-based parts, stores that split as a protected local plan,
 * and keeps each part's publication receipt in a numbered step file beside the plan. Create
 * derives a content-based operation id, so the same batch and scope lead back to the same plan and
 * stored batch copy. Read revalidates the plan and the stored batch's hash on every use. Part
 * rebuilds one part's sub-batch, which Previous and Save use to check receipts against the
 * identity expected for that part. PublicationVerified then requires every part to have a receipt
 * that passes Verified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Holds no state of its own; everything lives in the plan, the .cflote copy and the .cfpaso step
/// files.
/// </summary>
internal static class LocalPublicationRecovery
{
    /// <summary>
    /// True only when the RFC matches, the plan has parts, and each part's stored receipt passes
    /// Verified with that part's UUID count; the listed exception types yield false.
    /// </summary>
    internal static bool PublicationVerified(string recoveryPath, string rfc) { try { var plan=Read(recoveryPath); return plan.Scope.Rfc==rfc && plan.Parts.Any() && plan.Parts.Select((part,index)=>(part,index)).All(item=>{ var previous=Previous(recoveryPath,item.index); return previous!=null && Verified(previous,item.part.Uuids.Length,plan.Scope.Pdf); }); } catch(Exception ex) when(ex is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or ArgumentException) { return false; } }
    /// <summary>
    /// Variants are grouped by UUID ignoring case, and the first variant of each group decides
    /// scope membership and size. A byte cap under 10 MiB is rejected.
    /// </summary>
    internal static PublicationPart[] Parts(DocumentaryBatch batch,OutputScope scope,int maxDocuments=2_000,long maxBytes=64L*1024*1024)
        { if(maxDocuments<1 || maxBytes<10L*1024*1024) throw new ArgumentException("Límites de partición inválidos."); var variants=batch.Variants.GroupBy(v=>v.Uuid,StringComparer.OrdinalIgnoreCase).Where(g=>scope.Includes(g.First().ReadDocument())).ToArray(); var parts=new List<PublicationPart>();
        // Within each issue month, sorted by UUID, the current part is closed when it already has
        // maxDocuments or the next XML exceeds the bytes left. With 64 MiB, after a 40 MiB XML a
        // 30 MiB one exceeds the remaining 24 MiB and starts a new part.
        foreach(var month in variants.GroupBy(g=>{ var d=g.First().ReadDocument(); return (d.IssuedAt.Year,d.IssuedAt.Month); }).OrderBy(g=>g.Key)) { var ids=new List<string>(); long bytes=0; foreach(var variant in month.OrderBy(g=>g.Key,StringComparer.OrdinalIgnoreCase)) { var size=variant.First().CopyXml().Length; if(ids.Count>=maxDocuments || size>maxBytes-bytes) { parts.Add(new PublicationPart(month.Key.Year,month.Key.Month,ids.ToArray())); ids=[]; bytes=0; } ids.Add(variant.Key); bytes+=size; } if(ids.Count>0) parts.Add(new PublicationPart(month.Key.Year,month.Key.Month,ids.ToArray())); }
        // An empty selection fails if the batch had variants. An empty batch gets one empty part
        // per month, capped at 72 months: January 2020 through December 2025 differ by 71, giving
        // 72 parts.
        if(variants.Length==0) { if(batch.Variants.Count>0) throw new InvalidOperationException("No hay CFDI del RFC/fechas seleccionados. Los archivos de origen se conservan; revisa la selección."); var first=new DateTime(scope.From.Year,scope.From.Month,1); var last=new DateTime(scope.Through.Year,scope.Through.Month,1); if((last.Year-first.Year)*12+last.Month-first.Month>=72) throw new ArgumentException("Reduce la salida vacía a 72 meses."); for(var month=first;month<=last;month=month.AddMonths(1)) parts.Add(new PublicationPart(month.Year,month.Month,[])); }
        return [.. parts]; }
    /// <summary>
    /// The id hashes the scope fields and the ordinally sorted variant and outcome keys, plus any
    /// serialized coverage, so a repeated call returns the existing plan. Parts runs before any
    /// write. An existing .cflote must list the same UUID:hash pairs in the same order.
    /// </summary>
    internal static (string Path,PublicationPlan Plan) Create(DocumentaryBatch batch,OutputScope scope,string protectedFolder)
        { Directory.CreateDirectory(protectedFolder); string identity=scope.Rfc+"|"+scope.From.ToString("yyyy-MM-dd")+"|"+scope.Through.ToString("yyyy-MM-dd")+"|"+scope.BaseFolder.ToUpperInvariant()+"|"+scope.Pdf+"|"+string.Join("|",batch.Variants.Select(v=>v.Uuid+":"+v.Sha256).Order(StringComparer.Ordinal))+"|"+string.Join("|",batch.Outcomes.Select(o=>o.Status+":"+o.Hash+":"+o.Detail).Order(StringComparer.Ordinal)); var operationId=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))); if(batch.DownloadCoverage is not null) operationId=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity+"|CoverageV77|"+JsonSerializer.Serialize(batch.DownloadCoverage)))); var planPath=SubmissionStoragePath.Check(Path.Combine(protectedFolder,operationId+".cfoperacion")); if(File.Exists(planPath)) return (planPath,Read(planPath)); var parts=Parts(batch,scope); var batchPath=Path.Combine(protectedFolder,operationId+".cflote"); if(File.Exists(batchPath)) { if(!DocumentaryBatchStore.Load(batchPath).Variants.Select(v=>v.Uuid+":"+v.Sha256).SequenceEqual(batch.Variants.Select(v=>v.Uuid+":"+v.Sha256))) throw new IOException("El lote previo no coincide; conserva ambos trabajos para revisión."); } else DocumentaryBatchStore.SaveNew(batchPath,batch); var plan=new PublicationPlan(1,batchPath,OrganizedBatchPublisher.FileHash(batchPath),scope,parts); DocumentaryBatchStore.SaveProtected(planPath,plan); return (planPath,plan); }
    /// <summary>
    /// Limits: 4 MiB, version 1, 1 to 20,000 parts, months 1–12, years 2017–2100, at most 2,000
    /// hyphenated-GUID UUIDs per part. The source batch must sit in the plan's folder and keep its
    /// recorded hash.
    /// </summary>
    internal static PublicationPlan Read(string path) { path=SubmissionStoragePath.Check(path); if(Path.GetExtension(path)!=".cfoperacion") throw new ArgumentException("Selecciona una operación local .cfoperacion."); var plan=DocumentaryBatchStore.ReadProtected<PublicationPlan>(path,4*1024*1024); if(plan.Version!=1 || plan.Parts is null || plan.Parts.Length<1 || plan.Parts.Length>20_000 || plan.Parts.Any(p=>p is null || p.Month is <1 or>12 || p.Year<2017 || p.Year>2100 || p.Uuids is null || p.Uuids.Length>2_000 || p.Uuids.Any(u=>!Guid.TryParseExact(u,"D",out _)))) throw new InvalidDataException("Plan local incompatible; conserva sus archivos."); if(!string.Equals(Path.GetDirectoryName(Path.GetFullPath(plan.SourceBatch)),Path.GetDirectoryName(path),StringComparison.OrdinalIgnoreCase) || OrganizedBatchPublisher.FileHash(plan.SourceBatch)!=plan.SourceHash) throw new InvalidDataException("El lote de origen cambió; no se continúa con otros documentos."); plan.Scope.Checked(); return plan; }
    /// <summary>
    /// Keeps the first variant of each planned UUID and fails if any UUID has none. Hashes of every
    /// copy are collected so outcomes for non-kept copies stay attached; a conflict counts as
    /// retained when its hash is a kept variant's.
    /// </summary>
    internal static DocumentaryBatch Part(DocumentaryBatch batch,PublicationPart part)
        { var ids=part.Uuids.ToHashSet(StringComparer.OrdinalIgnoreCase); var variants=batch.Variants.Where(v=>ids.Contains(v.Uuid)).GroupBy(v=>v.Uuid,StringComparer.OrdinalIgnoreCase).OrderBy(g=>g.Key,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToList(); if(variants.Count!=ids.Count) throw new InvalidDataException("Faltan UUID del plan local."); var allHashes=batch.Variants.Where(v=>ids.Contains(v.Uuid)).Select(v=>v.Sha256).ToHashSet(); var conflicts=batch.Conflicts.Where(c=>ids.Contains(c.Uuid)).Select(c=>c with { OriginalRetained=variants.Any(v=>v.Sha256==c.Sha256)}).ToArray();
        // Batch-wide "No importado" and "Límite" rows go into every part, and a "Parte local" row
        // records the month and UUID count.
        var outcomes=batch.Outcomes.Where(o=>allHashes.Contains(o.Hash) || o.Status=="No importado" || o.Status=="Límite").ToList(); outcomes.Add(new("Parte local","Partición",$"{part.Year:D4}-{part.Month:D2}; {variants.Count} UUID. Originales y variantes globales conservados en la operación; no volver a sumar copias clasificadas.","")); return new(variants,outcomes,new(batch.Result.SourceFiles,batch.Result.EntriesReviewed,false),outcomes.Count(o=>o.Status is "No importado" or "Conflicto UUID" or "Límite"),conflicts,batch.DownloadCoverage,true); }
    /// <summary>
    /// Index 0 becomes ".00001.cfpaso": one-based, five digits.
    /// </summary>
    private static string Step(string path,int index)=>SubmissionStoragePath.Check(path+"."+(index+1).ToString("D5")+".cfpaso");
    /// <summary>
    /// Null means no receipt yet; a stored one is validated against the rebuilt part before getting
    /// its expected Binding.
    /// </summary>
    internal static OrganizedPublication? Previous(string path,int index) { var plan=Read(path); if(index<0 || index>=plan.Parts.Length) throw new ArgumentOutOfRangeException(nameof(index)); var step=Step(path,index); if(!File.Exists(step)) return null; var result=DocumentaryBatchStore.ReadProtected<OrganizedPublication>(step,16*1024*1024); var part=Part(DocumentaryBatchStore.Load(plan.SourceBatch),plan.Parts[index]); var expected=PublicationIdentity.Expected(path,plan,index,part); PublicationIdentity.Validate(result,part,expected.Destination,Path.GetDirectoryName(path)!,plan.Scope.Rfc,expected); return result with { Binding=expected }; }
    internal static void Save(string path,int index,OrganizedPublication result) {
        var plan=Read(path); if(index<0 || index>=plan.Parts.Length) throw new ArgumentOutOfRangeException(nameof(index)); var part=Part(DocumentaryBatchStore.Load(plan.SourceBatch),plan.Parts[index]); var expected=PublicationIdentity.Expected(path,plan,index,part); PublicationIdentity.Validate(result,part,expected.Destination,Path.GetDirectoryName(path)!,plan.Scope.Rfc,expected); result=result with { Binding=expected };
        // The exclusive lock file serialises writers of this step until return. When replacing,
        // the old receipt is validated and hashed first, and it is overwritten only if that hash
        // is unchanged. A first write uses a non-overwriting move, and the temp file is removed on
        // every exit.
        var step=Step(path,index); using var stepLock=new FileStream(SubmissionStoragePath.Check(step+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); var replace=File.Exists(step); string? previousHash=replace?OrganizedBatchPublisher.FileHash(step):null; if(replace) Previous(path,index); var temp=step+"."+Guid.NewGuid().ToString("N")+".tmp"; try { DocumentaryBatchStore.SaveProtected(temp,result); SubmissionStoragePath.Check(step); if(replace) { if(!File.Exists(step) || OrganizedBatchPublisher.FileHash(step)!=previousHash) throw new IOException("El recibo cambió; conserva ambos registros para revisión."); File.Move(temp,step,true); } else File.Move(temp,step); } finally { if(File.Exists(temp)) File.Delete(temp); }
    }
    internal static bool Verified(OrganizedPublication p,int count,bool pdf) {
        // Recorded failures, a count mismatch or missing Excel or manifest data fail without disk
        // access.
        if(p.Error!=null || p.WasCancelled || p.HasXmlConflict || p.AcceptedXml.Count!=count || p.ExcelPath==null || p.ExcelSha256==null || p.ManifestPath==null || p.ManifestSha256==null) return false;
        // PDF proofs are checked against the protected batch's folder.
        var proofFolder=Path.GetDirectoryName(p.ProtectedBatch)!;
        // Excel, manifest and every XML are rehashed; a missing XML path fails.
        try
        { if(OrganizedBatchPublisher.FileHash(p.ExcelPath)!=p.ExcelSha256 || OrganizedBatchPublisher.FileHash(p.ManifestPath)!=p.ManifestSha256 || p.AllXml.Any(x=>x.Path==null || OrganizedBatchPublisher.FileHash(x.Path)!=x.Hash)) return false;
            // Each expected UUID needs a delivered PDF item whose files all match its accepted
            // XML's hash.
            if(pdf) { if(p.Pdf is null || p.Pdf.Cancelled || p.Pdf.Items.Count!=count || p.Pdf.Items.Any(x=>!CfdiPdfPublisher.Delivered(x.Status) || x.Paths.Length==0 || x.Paths.Any(path=>!CfdiPdfPublisher.ProofMatches(path,p.AcceptedXml.Single(a=>a.Uuid.Equals(x.Uuid,StringComparison.OrdinalIgnoreCase)).Hash,proofFolder)))) return false; }
            return true;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Marks the receipt reused, relabelling only "Publicado" XML and "Generado" PDF statuses.
    /// </summary>
    internal static OrganizedPublication Reuse(OrganizedPublication p)=>p with { Reused=true,
        XmlFiles=p.XmlFiles.Select(x=>x.Status=="Publicado"?x with { Status="Duplicado idéntico"}:x).ToArray(),
        IssuedXml=p.IssuedXml.Select(x=>x.Status=="Publicado"?x with { Status="Duplicado idéntico"}:x).ToArray(),
        ReceivedXml=p.ReceivedXml.Select(x=>x.Status=="Publicado"?x with { Status="Duplicado idéntico"}:x).ToArray(),
        AcceptedXml=p.AcceptedXml.Select(x=>x.Status=="Publicado"?x with { Status="Duplicado idéntico"}:x).ToArray(),
        Pdf=p.Pdf is null?null:p.Pdf with { Items=p.Pdf.Items.Select(x=>x.Status=="Generado"?x with { Status="Existente verificado"}:x).ToArray()}};
}
