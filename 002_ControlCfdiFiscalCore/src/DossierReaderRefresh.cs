/*
 * Re-reads every stored XML with the current CfdiReader and replaces the entries whose reading
 * changed, keeping bytes, hash, review data and SAT history. All checks run before any change is
 * made, so a hash or UUID mismatch leaves the dossier untouched. Entries marked Revisado go back
 * to Pendiente, each replacement is logged, and the SAT, payment-reconciliation and coverage
 * ledgers are refreshed afterwards. The return value is the count of replaced entries.
 */
namespace ControlCfdiFiscal.Core;

using System.Security.Cryptography;
using System.Text.Json;

public static class DossierReaderRefresh
{
    public static int Refresh(Dossier dossier,string actor)
    {
        var reader=new CfdiReader();var pending=new List<(int Index,ImportedDocument New)>();
        for(int i=0;i<dossier.Documents.Count;i++)
        {
            var old=dossier.Documents[i];
            // A changed fingerprint throws before anything is written, and so does a changed UUID
            // on the next check.
            if(Convert.ToHexString(SHA256.HashData(old.OriginalXml))!=old.Sha256)throw new InvalidDataException("No se actualizó el expediente: la huella de un XML no coincide.");
            var fresh=reader.Read(old.OriginalXml);
            if(!string.Equals(fresh.Uuid,old.Document.Uuid,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("No se actualizó el expediente: la identidad del XML no coincide.");
            // Only readings whose JSON differs are queued, so unchanged documents keep their entry
            // and review state.
            if(JsonSerializer.Serialize(fresh)!=JsonSerializer.Serialize(old.Document))
            {var findings=old.Findings.Where(f=>!old.Document.Findings.Contains(f)).ToList();
                findings.AddRange(fresh.Findings);
                pending.Add((i,new ImportedDocument{FileName=old.FileName,Sha256=old.Sha256,OriginalXml=old.OriginalXml,Document=fresh,Findings=findings.Distinct().ToList(),Review=old.Review,ReviewReason=old.ReviewReason,SatHistory=old.SatHistory}));
            }
        }
        // Replacements are applied only after every document has passed its checks.
        foreach(var item in pending)
        {
            dossier.Documents[item.Index]=item.New;
            if(item.New.Review==ReviewState.Revisado)dossier.SetReview(item.New.Document.Uuid,ReviewState.Pendiente,"El lector actualizado cambió el desglose o las incidencias; requiere nueva revisión.",actor);
            dossier.Log("Actualizar lectura XML",item.New.Document.Uuid,"Desglose e incidencias actualizados en memoria; XML y huella conservados. Sin aprobación fiscal.",actor);
        }
        SatReviewPolicy.Refresh(dossier,actor);
        RepReconciliation.Refresh(dossier,actor);
        CoverageReviewLedger.Refresh(dossier,actor);
        return pending.Count;
    }
}
