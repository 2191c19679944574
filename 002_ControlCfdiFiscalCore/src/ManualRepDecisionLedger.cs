/*
 * Records user-confirmed links between a manual payment capture and one payment line of a type "P"
 * document, and re-checks them later against the current dossier. Candidates lists the matching
 * payment lines, each with a context fingerprint. Confirm recomputes that fingerprint, refuses the
 * link if it differs, and appends a decision. Void and Refresh append void and invalidation
 * records instead of editing or removing decisions, and Views derives each decision's state from
 * those lists plus a live recheck. Every public entry point except Refresh starts with Validate,
 * and Confirm, Void and Refresh finish by refreshing other ledgers.
 */
using System.Linq;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

/// <summary>Vínculos documentales que solo confirma el usuario con evidencia manual y huellas completas.</summary>
public static class ManualRepDecisionLedger
{
    /// <summary>
    /// Validate applies this cap to each of the three lists separately, and Confirm refuses to add
    /// a decision once the list reaches it.
    /// </summary>
    public const int MaxDecisions = 10000;

    /// <summary>Candidatos de lectura para enlazar solo documentos exactamente identificados.</summary>
    public static IReadOnlyList<ManualRepCandidate> Candidates(Dossier dossier, Guid evidenceId)
    {
        Validate(dossier);
        var item = dossier.ManualPayments.SingleOrDefault(x => x.Id == evidenceId);
        if (item == null || dossier.ManualPaymentVoids.Any(x => x.EvidenceId == evidenceId)) return [];
        var origin = Document(dossier, item.InvoiceUuid);
        if (origin == null) return [];
        // Per-call cache, so each document is hashed once even when it appears in many candidate
        // fingerprints.
        Dictionary<ImportedDocument, string> stamps = [];
        return dossier.Documents.Where(x => x.Document.Type == "P").SelectMany(rep => rep.Document.Payments
            .Where(link => Matches(item, origin, rep, link))
            .Select(link => new ManualRepCandidate(rep.Document.Uuid, link.PaymentNumber, link.Installment,
                Fingerprint(dossier, item, origin, rep, link, stamps), BlockReason(origin, rep)))).ToArray();
    }

    /// <summary>Guarda una decisión documental; no bloquea ni autoriza por sí misma el cálculo.</summary>
    public static ManualRepDecision Confirm(Dossier dossier, Guid evidenceId, ManualRepCandidate candidate,
        string reason, string actor)
    {
        // Reason and actor must be non-blank, contain no control characters and fit within 500 and
        // 128 characters.
        Validate(dossier); ArgumentNullException.ThrowIfNull(candidate); Text(reason, 500); Text(actor, 128);
        if (dossier.ManualRepDecisions.Count >= MaxDecisions) throw new ArgumentException("Límite de vínculos alcanzado.");
        var item = dossier.ManualPayments.SingleOrDefault(x => x.Id == evidenceId)
            ?? throw new ArgumentException("La evidencia manual no existe.");
        if (dossier.ManualPaymentVoids.Any(x => x.EvidenceId == evidenceId)) throw new ArgumentException("La captura manual está anulada.");
        var origin = Document(dossier, item.InvoiceUuid) ?? throw new ArgumentException("Factura de origen ausente o ambigua.");
        var rep = Document(dossier, candidate.RepUuid) ?? throw new ArgumentException("REP ausente o ambiguo.");
        // The REP must hold exactly one line with this payment number, installment and invoice;
        // zero or duplicate lines mean the REP no longer matches the candidate shown.
        var link = rep.Document.Payments.Where(x => x.PaymentNumber == candidate.PaymentNumber
            && x.Installment == candidate.Installment && Same(x.InvoiceUuid, item.InvoiceUuid)).ToArray();
        if (link.Length != 1 || !Matches(item, origin, rep, link[0])) throw new ArgumentException("La relación REP cambió o es ambigua. Actualiza los candidatos.");
        if (BlockReason(origin, rep).Length > 0) throw new ArgumentException(BlockReason(origin, rep));
        // Both originals must still hash to their stored fingerprint and re-read to the stored
        // document before the context is hashed.
        VerifyOriginal(origin); VerifyOriginal(rep);
        // An empty cache forces fresh stamps. Any change since Candidates ran makes the comparison
        // fail: evidence, profile, either document's content or review, SAT history, last audit
        // sequence, or the set of matching captures.
        var context = Fingerprint(dossier, item, origin, rep, link[0], []);
        if (!Same(context, candidate.ContextSha256))
            throw new ArgumentException("La evidencia cambió desde que se mostró el candidato. Actualiza y vuelve a revisar.");
        // Only voided decisions are ignored, so a decision marked RequiereRevision still blocks a
        // new one. Either the same evidence or the same REP line (REP, payment number, invoice,
        // installment) counts as a conflict.
        var voided = dossier.ManualRepDecisionVoids.Select(x => x.DecisionId).ToHashSet();
        if (dossier.ManualRepDecisions.Any(x => !voided.Contains(x.Id)
            && (x.EvidenceId == item.Id || (Same(x.RepUuid, rep.Document.Uuid) && x.PaymentNumber == candidate.PaymentNumber
                && Same(x.InvoiceUuid, item.InvoiceUuid) && x.Installment == candidate.Installment))))
            throw new ArgumentException("La captura o relación REP ya tiene un vínculo, incluso si requiere revisión. Anula primero el vínculo anterior.");
        var now = DateTimeOffset.UtcNow;
        // Validate enforces the same ordering when the dossier is loaded, so a backward clock
        // would otherwise produce a dossier that fails validation.
        if (now < item.RecordedUtc) throw new ArgumentException("Comprueba el reloj del equipo; es anterior a la captura.");
        var decision = new ManualRepDecision(Guid.NewGuid(), item.Id, rep.Document.Uuid, rep.Sha256,
            candidate.PaymentNumber, item.InvoiceUuid, candidate.Installment, context, reason.Trim(), actor.Trim(), now);
        dossier.ManualRepDecisions.Add(decision);
        // Validate rejects any decision, void or invalidation record when FormatVersion is below
        // 4.
        dossier.FormatVersion = Math.Max(4, dossier.FormatVersion);
        dossier.Log("Confirmar vínculo documental REP", decision.Id.ToString(), "Decisión del usuario guardada; no autoriza bases ni impuestos automáticos.", actor.Trim());
        CoverageReviewLedger.Refresh(dossier, actor);
        return decision;
    }

    /// <summary>Anula un vínculo por separado; conserva la evidencia y prepara la re-evaluación.</summary>
    public static void Void(Dossier dossier, Guid decisionId, string reason, string actor)
    {
        Validate(dossier); Text(reason, 500); Text(actor, 128);
        var decision = dossier.ManualRepDecisions.SingleOrDefault(x => x.Id == decisionId)
            ?? throw new ArgumentException("El vínculo no existe.");
        if (dossier.ManualRepDecisionVoids.Any(x => x.DecisionId == decisionId)) throw new ArgumentException("El vínculo ya está anulado.");
        var now = DateTimeOffset.UtcNow;
        if (now < decision.RecordedUtc) throw new ArgumentException("Comprueba el reloj del equipo; es anterior al vínculo.");
        dossier.ManualRepDecisionVoids.Add(new ManualRepDecisionVoid(decisionId, reason.Trim(), actor.Trim(), now));
        dossier.Log("Anular vínculo documental REP", decisionId.ToString(), "Original conservado. Motivo: " + reason.Trim(), actor.Trim());
        FiscalProposalLedger.Refresh(dossier, actor);
        CoverageReviewLedger.Refresh(dossier, actor);
    }

    /// <summary>Re-evalúa sin borrar decisiones anteriores.</summary>
    public static IReadOnlyList<ManualRepDecisionView> Views(Dossier dossier)
    {
        Validate(dossier);
        Dictionary<ImportedDocument, string> stamps = [];
        return dossier.ManualRepDecisions.Select(x => Evaluate(dossier, x, stamps)).ToArray();
    }

    /// <summary>Registra la invalidación de los vínculos que ahora requieren revisión.</summary>
    public static void Refresh(Dossier dossier, string actor)
    {
        if (dossier.ManualRepDecisions.Count == 0) return;
        foreach (var view in Views(dossier).Where(x => x.State == ManualRepDecisionState.RequiereRevision
                 && !dossier.ManualRepDecisionInvalidations.Any(y => y.DecisionId == x.Decision.Id)))
        {
            var now = DateTimeOffset.UtcNow;
            dossier.ManualRepDecisionInvalidations.Add(new ManualRepDecisionInvalidation(view.Decision.Id, view.Detail, now));
            dossier.Log("Vínculo REP requiere revisión", view.Decision.Id.ToString(), view.Detail, actor);
        }
        FiscalProposalLedger.Refresh(dossier, actor);
    }

    /// <summary>
    /// Precedence: void first, then a recorded invalidation, then a voided capture, then a live
    /// recheck of documents and fingerprint.
    /// </summary>
    static ManualRepDecisionView Evaluate(Dossier dossier, ManualRepDecision decision,
        Dictionary<ImportedDocument, string> stamps)
    {
        var void_ = dossier.ManualRepDecisionVoids.FirstOrDefault(x => x.DecisionId == decision.Id);
        if (void_ != null) return new(decision, ManualRepDecisionState.Anulada, void_.Reason);
        var invalidation = dossier.ManualRepDecisionInvalidations.FirstOrDefault(x => x.DecisionId == decision.Id);
        if (invalidation != null) return new(decision, ManualRepDecisionState.RequiereRevision, invalidation.Reason);
        if (dossier.ManualPaymentVoids.Any(x => x.EvidenceId == decision.EvidenceId))
            return new(decision, ManualRepDecisionState.RequiereRevision, "La captura manual fue anulada; el vínculo requiere nueva revisión.");
        // Validate has already required every decision's EvidenceId to exist among the manual
        // payments.
        var item = dossier.ManualPayments.Single(x => x.Id == decision.EvidenceId);
        var origin = Document(dossier, item.InvoiceUuid);
        var rep = Document(dossier, decision.RepUuid);
        var link = rep == null ? [] : rep.Document.Payments.Where(x => x.PaymentNumber == decision.PaymentNumber
            && x.Installment == decision.Installment && Same(x.InvoiceUuid, item.InvoiceUuid)).ToArray();
        // Repeats Confirm's checks without VerifyOriginal and also compares the REP hash stored at
        // confirmation, so a re-imported REP with different bytes requires review.
        if (origin == null || rep == null || link.Length != 1 || !Matches(item, origin, rep, link[0])
            || BlockReason(origin, rep).Length > 0 || !Same(rep.Sha256, decision.RepSha256)
            || !Same(Fingerprint(dossier, item, origin, rep, link[0], stamps), decision.ContextSha256))
            return new(decision, ManualRepDecisionState.RequiereRevision, "Cambió la evidencia, revisión, historial SAT o conjunto de capturas coincidentes. Revisa y anula el vínculo anterior antes de volver a confirmar.");
        return new(decision, ManualRepDecisionState.ConfirmadaDocumentalmente, "Vínculo documental confirmado por el usuario. Pendiente de revisión fiscal; no habilita cálculo automático.");
    }

    /// <summary>
    /// Checks the manual payment ledger first, then the three lists, their caps, and the format
    /// version required when any record exists.
    /// </summary>
    public static void Validate(Dossier dossier)
    {
        ManualPaymentLedger.Validate(dossier);
        if (dossier.ManualRepDecisions == null || dossier.ManualRepDecisionVoids == null
            || dossier.ManualRepDecisionInvalidations == null || dossier.ManualRepDecisions.Count > MaxDecisions
            || dossier.ManualRepDecisionVoids.Count > MaxDecisions || dossier.ManualRepDecisionInvalidations.Count > MaxDecisions
            || ((dossier.ManualRepDecisions.Count + dossier.ManualRepDecisionVoids.Count + dossier.ManualRepDecisionInvalidations.Count) > 0 && dossier.FormatVersion < 4))
            throw new ArgumentException("Formato o cantidad de vínculos incompatible.");
        var payments = dossier.ManualPayments.ToDictionary(x => x.Id);
        Dictionary<Guid, ManualRepDecision> decisions = [];
        foreach (var x in dossier.ManualRepDecisions)
        {
            // Each decision needs a unique, non-empty id and existing evidence with the same
            // invoice UUID, compared case-insensitively. It also needs a non-empty "D"-format REP
            // UUID, a positive payment number, two 64-digit hex hashes, and a UTC timestamp no
            // earlier than the capture.
            if (x == null || x.Id == Guid.Empty || !decisions.TryAdd(x.Id, x) || !payments.TryGetValue(x.EvidenceId, out var ev)
                || !Same(x.InvoiceUuid, ev.InvoiceUuid) || !Guid.TryParseExact(x.RepUuid, "D", out var repId)
                || repId == Guid.Empty || x.PaymentNumber <= 0 || !Hash(x.RepSha256) || !Hash(x.ContextSha256) || !Time(x.RecordedUtc) || x.RecordedUtc < ev.RecordedUtc)
                throw new ArgumentException("Identidad o fecha de vínculo inconsistente.");
            Text(x.Installment, 64); Text(x.Reason, 500); Text(x.Actor, 128);
        }
        HashSet<Guid> voids = [];
        // Each void must name a known decision once and must not predate it. Invalidations below
        // are checked for uniqueness but not for time order.
        foreach (var x in dossier.ManualRepDecisionVoids)
            if (x == null || !voids.Add(x.DecisionId) || !decisions.TryGetValue(x.DecisionId, out var d) || !Time(x.RecordedUtc) || x.RecordedUtc < d.RecordedUtc) throw new ArgumentException("Anulación de vínculo inconsistente.");
            else { Text(x.Reason, 500); Text(x.Actor, 128); }
        HashSet<Guid> invalidations = [];
        foreach (var x in dossier.ManualRepDecisionInvalidations)
            if (x == null || !invalidations.Add(x.DecisionId) || !decisions.ContainsKey(x.DecisionId) || !Time(x.RecordedUtc)) throw new ArgumentException("Invalidación de vínculo inconsistente.");
            else Text(x.Reason, 500);
        // Among unvoided decisions, each capture and each REP relation may appear only once. UUIDs
        // are uppercased to mirror Same, while installment is compared exactly.
        var active = dossier.ManualRepDecisions.Where(x => !voids.Contains(x.Id)).ToArray();
        if (active.GroupBy(x => x.EvidenceId).Any(x => x.Count() > 1) || active.GroupBy(x => (x.RepUuid.ToUpperInvariant(), x.PaymentNumber, x.InvoiceUuid.ToUpperInvariant(), x.Installment)).Any(x => x.Count() > 1))
            throw new ArgumentException("Asignación duplicada de captura o relación REP.");
    }

    /// <summary>
    /// Two-level digest. Each document's stamp covers its stored hash, the hash of its original
    /// XML, the parsed document, findings, review state and reason, SAT history and the sequence of
    /// the last audit entry referencing its UUID. The outer digest adds the profile, evidence, link
    /// and sorted ids of unvoided captures with the same invoice, date, currency and amount, so
    /// adding a duplicate capture changes it.
    /// </summary>
    static string Fingerprint(Dossier dossier, ManualPaymentEvidence item, ImportedDocument origin,
        ImportedDocument rep, PaymentLink link, Dictionary<ImportedDocument, string> stamps)
    {
        var voided = dossier.ManualPaymentVoids.Select(x => x.EvidenceId).ToHashSet();
        string Stamp(ImportedDocument entry) => stamps.TryGetValue(entry, out var value)
            ? value : stamps[entry] = Digest(new { entry.Sha256, Original = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(entry.OriginalXml)), entry.Document, entry.Findings,
                entry.Review, entry.ReviewReason, entry.SatHistory, Audit = dossier.Audit.Where(x => Same(x.Reference, entry.Document.Uuid)).Select(x => x.Sequence).LastOrDefault() });
        return Digest(new { Version = 1, dossier.Profile, Evidence = item, Origin = Stamp(origin), Rep = Stamp(rep), Link = link,
            Matching = dossier.ManualPayments.Where(x => !voided.Contains(x.Id) && Same(x.InvoiceUuid, item.InvoiceUuid)
                && x.PaymentDate == item.PaymentDate && x.Currency == item.Currency && x.Amount == item.Amount).Select(x => x.Id).OrderBy(x => x).ToArray() });
    }

    /// <summary>
    /// Hashes the JSON serialization with SHA-256 and returns uppercase hex. The serialized buffer
    /// is zeroed afterwards, even if hashing throws.
    /// </summary>
    static string Digest(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        try { return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Checks that the original bytes still match the stored hash. Then re-parses them and requires
    /// the JSON of the new reading to equal the JSON of the stored document.
    /// </summary>
    static void VerifyOriginal(ImportedDocument entry)
    {
        if (!Same(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(entry.OriginalXml)), entry.Sha256))
            throw new ArgumentException("El XML original no coincide con su huella.");
        try
        {
            // The ArgumentException thrown here is not caught by the filter below and reaches the
            // caller with its own message.
            if (JsonSerializer.Serialize(new CfdiReader().Read(entry.OriginalXml)) != JsonSerializer.Serialize(entry.Document))
                throw new ArgumentException("La lectura del XML cambió; reabre el expediente antes de confirmar.");
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException or OverflowException)
        { throw new ArgumentException("El XML original no permite confirmar este vínculo."); }
    }

    /// <summary>
    /// Taking two is enough to tell unique from ambiguous: zero or more matches return null.
    /// </summary>
    static ImportedDocument? Document(Dossier dossier, string uuid)
    {
        var matches = dossier.Documents.Where(x => Same(x.Document.Uuid, uuid)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
    /// <summary>
    /// Only the calendar date of the link is compared, so a line stamped 15:30 on the capture's day
    /// matches. Currency and amount must be equal, and the REP must have the same issuer and
    /// receiver RFC as the invoice.
    /// </summary>
    static bool Matches(ManualPaymentEvidence item, ImportedDocument origin, ImportedDocument rep, PaymentLink link)
        => rep.Document.Type == "P" && Same(link.InvoiceUuid, item.InvoiceUuid)
            && link.Date.Date == item.PaymentDate && link.InvoiceCurrency == item.Currency && link.Paid == item.Amount
            && rep.Document.IssuerRfc == origin.Document.IssuerRfc && rep.Document.ReceiverRfc == origin.Document.ReceiverRfc;
    /// <summary>
    /// An empty string means not blocked; callers test its length.
    /// </summary>
    static string BlockReason(ImportedDocument origin, ImportedDocument rep)
        => origin.Review == ReviewState.Excluido || rep.Review == ReviewState.Excluido || origin.BlocksReview || rep.BlocksReview
            ? "Resuelve las incidencias bloqueantes y exclusiones de la factura y del REP antes de confirmar el vínculo." : "";
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null or any length other than 64 fails, and hex digits of either case pass.
    /// </summary>
    static bool Hash(string value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Rejects the default value and any non-zero offset, so stored times must be UTC.
    /// </summary>
    static bool Time(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;
    /// <summary>
    /// Null, whitespace-only, over-limit or multi-line values throw the same message, including for
    /// Installment during Validate.
    /// </summary>
    static void Text(string value, int limit)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > limit || value.Any(char.IsControl))
            throw new ArgumentException("Captura un motivo y responsable válidos, en una línea y dentro del límite permitido.");
    }
}
