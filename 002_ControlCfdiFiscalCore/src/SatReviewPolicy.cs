/*
 * For each document in a dossier, brings its SAT blocking finding in line with the current SAT
 * assessment, logging changes and reopening review.
 */
namespace ControlCfdiFiscal.Core;

public static class SatReviewPolicy
{
    public const string FindingCode = "SAT_ESTATUS_BLOQUEO";
    public static void Refresh(Dossier dossier, string actor)
    {
        foreach (var document in dossier.Documents)
        {
            Finding? finding = null;
            if (document.SatHistory?.LatestAttempt is not null)
            {
                // Only documents with a latest SAT attempt are evaluated; without one, finding
                // stays null, so any old blocking finding is removed.
                var decision = SatCalculationPolicy.Evaluate(document.SatHistory.CurrentAssessment, false);
                if (decision.BlockAutomaticUse) finding = new(FindingCode, decision.Reason, true);
            }
            var old = document.Findings.Where(f => f.Code == FindingCode).ToArray();
            // Changes only when needed. With no new finding, this triggers if any old one exists;
            // with a new one, it triggers unless exactly one old finding equals it. Two identical
            // old findings therefore collapse to one and are logged.
            if (finding is null ? old.Length > 0 : old.Length != 1 || old[0] != finding)
            {
                document.Findings.RemoveAll(f => f.Code == FindingCode);
                if (finding is not null) document.Findings.Add(finding);
                dossier.Log("Control de estatus SAT", document.Document.Uuid, finding is null ? "Bloqueo SAT retirado; requiere revisión, sin aprobación automática." : "Bloqueo SAT registrado; XML e importes conservados.", actor);
            }
            // This also runs when the finding was already present, so a blocked document marked
            // Revisado goes back to Pendiente on every refresh.
            if (finding is not null && document.Review == ReviewState.Revisado)
                dossier.SetReview(document.Document.Uuid, ReviewState.Pendiente, "La evidencia SAT requiere nueva revisión. No se modificaron importes ni se eliminó el XML.", actor);
        }
    }
}
