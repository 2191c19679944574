/*
 * Summarizes the cash events backed by confirmed REP decisions for the profile's period. Each
 * manual payment evidence is dropped if it falls outside the period, has been voided, lacks a
 * documentarily confirmed decision or has an adverse SAT state on its invoice or REP. The rest
 * become items, signed as a "Cobro" or a "Pago" by the invoice issuer. Items are sorted into a
 * fixed order and grouped into direction/currency buckets. The summary also counts REP payment
 * links in and out of the period against the item count.
 */
namespace ControlCfdiFiscal.Core;

// Series materializada de eventos de efectivo documentados por REPs.
public static class DocumentaryCashFlowSummary
{
    public static DocumentaryCashFlowSnapshot Build(Dossier dossier)
    {
        ArgumentNullException.ThrowIfNull(dossier);
        // Validate returning null is treated as a valid profile.
        if (dossier.Profile is null || dossier.Profile.Validate() is not null) throw new ArgumentException("Perfil inválido para resumir cobros/pagos.");
        // The lookup is case-insensitive. The Single calls below throw when an invoice or REP UUID
        // is missing from the dossier or appears twice.
        var docs = dossier.Documents.ToLookup(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two confirmed decisions share an evidence id.
        var decisions = ManualRepDecisionLedger.Views(dossier).Where(x => x.State == ManualRepDecisionState.ConfirmadaDocumentalmente).ToDictionary(x => x.Decision.EvidenceId, x => x.Decision);
        var voided = dossier.ManualPaymentVoids.Select(x => x.EvidenceId).ToHashSet();
        var repLinks = dossier.Documents.Where(x => x.Document.Type == "P").SelectMany(x => x.Document.Payments).ToArray();
        var excluded = 0;
        var unsafeValues = 0;
        var outside = 0;
        var items = new List<DocumentaryCashFlowItem>();
        foreach (var evidence in dossier.ManualPayments)
        {
            // The order of checks decides which counter a case lands in. A voided evidence dated
            // outside the period counts as outside, not excluded.
            if (!dossier.Profile.Contains(evidence.PaymentDate)) { outside++; continue; }
            if (voided.Contains(evidence.Id)) { excluded++; continue; }
            if (!decisions.TryGetValue(evidence.Id, out var decision)) { unsafeValues++; continue; }
            var invoice = docs[evidence.InvoiceUuid].Single();
            var rep = docs[decision.RepUuid].Single();
            if (HasAdverseSat(invoice) || HasAdverseSat(rep)) { unsafeValues++; continue; }
            // The RFC comparison is ordinal and case-sensitive. Any other issuer makes the flow a
            // "Pago".
            var direction = invoice.Document.IssuerRfc == dossier.Profile.Rfc ? "Cobro" : "Pago";
            items.Add(new(evidence.Id, decision.Id, decision.RepUuid, decision.PaymentNumber, evidence.InvoiceUuid, decision.Installment, evidence.PaymentDate, direction, evidence.Currency, evidence.Amount, NeedsSatReview(invoice) || NeedsSatReview(rep)));
        }
        // The chained keys give a stable order when dates tie.
        var itemArray = items.OrderBy(x => x.PaymentDate).ThenBy(x => x.InvoiceUuid, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.RepUuid, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.PaymentNumber).ThenBy(x => x.EvidenceId).ToArray();
        var buckets = itemArray.GroupBy(x => (x.Direction, x.Currency)).OrderBy(x => x.Key.Direction, StringComparer.Ordinal).ThenBy(x => x.Key.Currency, StringComparer.Ordinal).Select(x => new DocumentaryCashFlowBucket(x.Key.Direction, x.Key.Currency, x.Count(), x.Sum(y => y.Amount), x.Count(y => y.PendingSatReview))).ToArray();
        var repRelationsInPeriod = repLinks.Count(x => dossier.Profile.Contains(x.Date));
        // The third count is in-period links minus items. For example, 5 links and 3 items give 2.
        return new(dossier.Profile.Period, repRelationsInPeriod, repLinks.Length - repRelationsInPeriod, repRelationsInPeriod - itemArray.Length, unsafeValues, excluded, outside, Array.AsReadOnly(itemArray), Array.AsReadOnly(buckets));
    }
    /// <summary>
    /// Missing SAT history only flags an item for review, while HasAdverseSat treats it as not
    /// adverse. This check reads CurrentAssessment, whereas HasAdverseSat reads the interpreted
    /// last response.
    /// </summary>
    private static bool NeedsSatReview(ImportedDocument entry) => entry.SatHistory is null || !Same(entry.SatHistory.Uuid, entry.Document.Uuid) || !Same(entry.SatHistory.XmlSha256, entry.Sha256) || SatCalculationPolicy.Evaluate(entry.SatHistory.CurrentAssessment, false).BlockAutomaticUse;
    private static bool HasAdverseSat(ImportedDocument entry)
    {
        var history = entry.SatHistory;
        if (history is null) return false;
        if (!Same(history.Uuid, entry.Document.Uuid) || !Same(history.XmlSha256, entry.Sha256)) return true;
        var last = history.LastResponse;
        return last is not null && SatCalculationPolicy.Evaluate(SatResponseInterpreter.Interpret(last), false).BlockAutomaticUse;
    }
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
