/*
 * Records manual payment evidence against income invoices in a dossier, and voids evidence by
 * appending a separate void record while the original entry stays in the list. Add and Void each
 * run Validate first, then change the dossier's lists, write a log entry and refresh two other
 * ledgers, in that order. Validate rechecks every stored evidence and void against the dossier's
 * documents and profile. ManualRepComparison reads the same lists without changing them and
 * matches active evidence against payment links in type "P" documents by invoice, day, currency
 * and amount.
 */
using System.Security.Cryptography;

namespace ControlCfdiFiscal.Core;

public sealed record ManualPaymentVoid(
    Guid EvidenceId,
    string Reason,
    DateTimeOffset RecordedUtc,
    string Actor);

public static class ManualPaymentLedger
{
    /// <summary>
    /// Caps both the evidence list and the void list; Add rejects at Count &gt;= MaxEntries, so a
    /// new entry can bring a list up to the cap but never past it.
    /// </summary>
    public const int MaxEntries = 10000;

    public static ManualPaymentEvidence Add(
        Dossier dossier, string uuid, string expectedHash, DateTime date, decimal amount, string currency,
        string reference, string note, string actor)
    {
        // Validate runs before the count check because it rejects null lists, which the Count
        // access would otherwise hit.
        Validate(dossier);
        if (dossier.ManualPayments.Count >= MaxEntries)
            throw new ArgumentException("Límite de evidencias alcanzado.");

        // SingleOrDefault throws InvalidOperationException if two documents share the UUID
        // ignoring case, so ambiguity never yields an entry.
        var entry = dossier.Documents.SingleOrDefault(x => string.Equals(x.Document.Uuid, uuid, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Selecciona una factura del expediente.");
        // Both the stored hash and a fresh SHA-256 of the original bytes must equal expectedHash;
        // Convert.ToHexString yields uppercase, so the comparison ignores case.
        if (!string.Equals(entry.Sha256, expectedHash, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Convert.ToHexString(SHA256.HashData(entry.OriginalXml)), expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Cambió la identidad del XML. Reabre la captura.");
        // Re-parses the original bytes so the cached parsed document must still agree with the XML
        // on UUID, type, currency and both RFCs.
        var source = new CfdiReader().Read(entry.OriginalXml);
        if (!string.Equals(source.Uuid, entry.Document.Uuid, StringComparison.OrdinalIgnoreCase)
            || source.Type != entry.Document.Type || source.Currency != entry.Document.Currency
            || source.IssuerRfc != entry.Document.IssuerRfc || source.ReceiverRfc != entry.Document.ReceiverRfc)
            throw new ArgumentException("La lectura de la factura no coincide con el XML original. Reabre el expediente.");

        // Null reference, note or actor becomes empty after trimming; ValidateEvidence then
        // rejects an empty reference or actor but accepts an empty note.
        var item = new ManualPaymentEvidence(
            Guid.NewGuid(), entry.Document.Uuid, entry.Sha256, date, currency, amount,
            reference?.Trim() ?? "", note?.Trim() ?? "", DateTimeOffset.UtcNow, actor?.Trim() ?? "");
        ValidateEvidence(dossier, entry, item);
        // Only non-voided evidence counts as a duplicate, so re-capturing the same payment after a
        // void succeeds; the reference is compared ignoring case and the date must match exactly.
        var voided = dossier.ManualPaymentVoids.Select(x => x.EvidenceId).ToHashSet();
        if (dossier.ManualPayments.Any(x => !voided.Contains(x.Id)
            && string.Equals(x.InvoiceUuid, item.InvoiceUuid, StringComparison.OrdinalIgnoreCase)
            && x.PaymentDate == date && x.Amount == amount && x.Currency == currency
            && string.Equals(x.Reference, item.Reference, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Ya existe una evidencia activa con factura, fecha, importe, moneda y referencia iguales. Revisa antes de duplicarla.");
        dossier.ManualPayments.Add(item);
        // Raised to at least 3 because Validate rejects any evidence or void in a dossier whose
        // FormatVersion is below 3.
        dossier.FormatVersion = Math.Max(dossier.FormatVersion, 3);
        dossier.Log("Capturar evidencia manual", item.Id.ToString(),
            "Declaración pendiente de conciliación; no habilita cálculo automático.", item.Actor);
        // Both refreshes run only after the list and log are updated, so they see the new
        // evidence.
        ManualRepDecisionLedger.Refresh(dossier, item.Actor);
        CoverageReviewLedger.Refresh(dossier, item.Actor);
        return item;
    }

    public static void Void(Dossier dossier, Guid id, string reason, string actor)
    {
        Validate(dossier);
        var item = dossier.ManualPayments.SingleOrDefault(x => x.Id == id)
            ?? throw new ArgumentException("La evidencia no existe en este expediente.");
        // At most one void per evidence; Validate enforces the same rule on load.
        if (dossier.ManualPaymentVoids.Any(x => x.EvidenceId == id)) throw new ArgumentException("La evidencia ya está anulada.");
        reason = reason?.Trim() ?? ""; actor = actor?.Trim() ?? "";
        RequireText(reason, 500, false); RequireText(actor, 128, false);
        var now = DateTimeOffset.UtcNow;
        // Mirrors Validate's rule that a void may not be recorded earlier than its evidence, which
        // would otherwise make the dossier fail validation.
        if (now < item.RecordedUtc) throw new ArgumentException("El reloj del equipo es anterior a la captura. Comprueba fecha y hora.");
        dossier.ManualPaymentVoids.Add(new ManualPaymentVoid(id, reason, now, actor));
        dossier.Log("Anular evidencia manual", id.ToString(), "Original conservado. Motivo: " + reason, actor);
        ManualRepDecisionLedger.Refresh(dossier, actor);
        CoverageReviewLedger.Refresh(dossier, actor);
    }

    public static void Validate(Dossier dossier)
    {
        ArgumentNullException.ThrowIfNull(dossier);
        if (dossier.ManualPayments is null || dossier.ManualPaymentVoids is null
            || dossier.ManualPayments.Count > MaxEntries || dossier.ManualPaymentVoids.Count > MaxEntries
            || ((dossier.ManualPayments.Count > 0 || dossier.ManualPaymentVoids.Count > 0)
                && dossier.FormatVersion < 3))
            throw new ArgumentException("Formato o tamaño del registro de evidencias incompatible.");
        // With both lists empty there is nothing to cross-check, so the document lookup is
        // skipped.
        if (dossier.ManualPayments.Count == 0 && dossier.ManualPaymentVoids.Count == 0) return;

        var entries = dossier.Documents.ToLookup(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        var payments = new Dictionary<Guid, ManualPaymentEvidence>();
        foreach (var item in dossier.ManualPayments)
        {
            if (item is null || !payments.TryAdd(item.Id, item)) throw new ArgumentException("Evidencia vacía o identificador duplicado.");
            var match = entries[item.InvoiceUuid].ToArray();
            // Zero or several documents with the invoice UUID, ignoring case, are both rejected;
            // ManualRepComparison relies on this for its Single call.
            if (match.Length != 1) throw new ArgumentException("Factura de evidencia ausente o ambigua.");
            ValidateEvidence(dossier, match[0], item);
        }
        var voids = new HashSet<Guid>();
        foreach (var item in dossier.ManualPaymentVoids)
        {
            // Each void must name an existing evidence, appear once, carry a non-default UTC
            // timestamp and not precede that evidence's RecordedUtc.
            if (item is null || !voids.Add(item.EvidenceId) || !payments.TryGetValue(item.EvidenceId, out var evidence)
                || item.RecordedUtc == default || item.RecordedUtc.Offset != TimeSpan.Zero
                || item.RecordedUtc < evidence.RecordedUtc)
                throw new ArgumentException("Anulación de evidencia inconsistente.");
            RequireText(item.Reason, 500, false); RequireText(item.Actor, 128, false);
        }
    }

    private static void ValidateEvidence(Dossier dossier, ImportedDocument entry, ManualPaymentEvidence item)
    {
        var document = entry.Document;
        // The chained test evaluates as (IssuerRfc == Rfc) == (ReceiverRfc == Rfc) and throws when
        // both or neither match; for example, issuer equal and receiver different gives true ==
        // false, which is false, so it passes.
        if (item.Id == Guid.Empty || !Guid.TryParseExact(item.InvoiceUuid, "D", out _)
            || item.XmlSha256 is null || item.XmlSha256.Length != 64 || !item.XmlSha256.All(Uri.IsHexDigit)
            || !string.Equals(item.XmlSha256, entry.Sha256, StringComparison.OrdinalIgnoreCase)
            || document.Type != "I" || document.IssuerRfc == dossier.Profile.Rfc == (document.ReceiverRfc == dossier.Profile.Rfc))
            throw new ArgumentException("La evidencia requiere una factura de ingreso con identidad y dirección inequívocas del expediente.");
        if (item.Currency is not ("MXN" or "USD" or "EUR") || item.Currency != document.Currency)
            throw new ArgumentException("Captura en la moneda de la factura: MXN, USD o EUR. La conversión de moneda aún no está habilitada.");
        // The date must fall in 2022–2100 at midnight with Unspecified kind; the amount is
        // positive, at most 999999999999999999, and unchanged by rounding to two places, so 10.50
        // passes while 10.005 rounds to 10.00 and fails.
        if (item.PaymentDate.Year is < 2022 or > 2100 || item.PaymentDate.TimeOfDay != TimeSpan.Zero
            || item.PaymentDate.Kind != DateTimeKind.Unspecified || item.Amount <= 0 || item.Amount > 999999999999999999m
            || decimal.Round(item.Amount, 2) != item.Amount || item.RecordedUtc == default
            || item.RecordedUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Fecha, importe o registro inválido. Importe positivo, máximo dos decimales y fecha sin hora.");
        RequireText(item.Reference, 200, false);
        RequireText(item.Note, 500, true);
        RequireText(item.Actor, 128, false);
    }

    private static void RequireText(string value, int maximum, bool allowEmpty)
    {
        // Null always fails even when empty is allowed; char.IsControl also rejects newlines and
        // tabs, keeping each text on one line.
        if (value is null || value.Length > maximum || (!allowEmpty && string.IsNullOrWhiteSpace(value))
            || value.Any(char.IsControl))
            throw new ArgumentException("Referencia, nota, motivo o responsable inválido: respeta el límite y usa una sola línea de texto.");
    }
}

public static class ManualRepComparison
{
    /// <summary>Read-only comparison. Adding evidence never suppresses the authoritative REP finding.</summary>
    public static IReadOnlyDictionary<Guid, string> Describe(Dossier dossier)
    {
        ManualPaymentLedger.Validate(dossier);
        var voided = dossier.ManualPaymentVoids.Select(x => x.EvidenceId).ToHashSet();
        var items = dossier.ManualPayments.Where(x => !voided.Contains(x.Id)).ToArray();
        var invoices = dossier.Documents.ToLookup(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        var repLinks = dossier.Documents.Where(x => x.Document.Type == "P")
            .SelectMany(rep => rep.Document.Payments.Select(link => (Rep: rep, Link: link)))
            .ToLookup(x => Key(x.Link.InvoiceUuid, x.Link.Date, x.Link.InvoiceCurrency, x.Link.Paid));
        // Built from active evidence only, so manualCount includes the current item itself; a
        // value above 1 means another active capture shares the key.
        var manuals = items.ToLookup(x => Key(x.InvoiceUuid, x.PaymentDate, x.Currency, x.Amount));
        var result = new Dictionary<Guid, string>();
        foreach (var item in dossier.ManualPayments)
        {
            // Voided evidence still gets an entry, so the result has one message per stored
            // evidence.
            if (voided.Contains(item.Id)) { result.Add(item.Id, "Captura anulada: no participa en la búsqueda de coincidencias."); continue; }
            var key = Key(item.InvoiceUuid, item.PaymentDate, item.Currency, item.Amount);
            var origin = invoices[item.InvoiceUuid].Single().Document;
            // Links must also share the invoice's issuer and receiver RFCs, so a matching key from
            // an unrelated pair of parties is ignored.
            var links = repLinks[key].Where(x => x.Item1.Document.IssuerRfc == origin.IssuerRfc
                && x.Item1.Document.ReceiverRfc == origin.ReceiverRfc).ToArray();
            var manualCount = manuals[key].Count();
            var message = links.Length == 0
                ? "Sin coincidencia exacta REP por factura, fecha, moneda e importe. No prueba ausencia de pago; puede requerir conciliación de parcialidades o agrupaciones."
                : $"Posible mismo movimiento: {links.Length} relación(es) REP y {manualCount} captura(s) manual(es) con factura, fecha, moneda e importe iguales. No sumar ambas fuentes ni autorizar cálculo automáticamente.";
            if (manualCount > 1) message += " Varias capturas manuales coinciden aunque sus referencias difieran: revisar posible duplicado.";
            foreach (var x in links)
            {
                // A REP without SAT history is evaluated with a default assessment instead of
                // being skipped.
                var repSatBlocks = SatCalculationPolicy.Evaluate(x.Rep.SatHistory?.CurrentAssessment ?? new SatAssessment(), false).BlockAutomaticUse;
                message += $" REP {x.Rep.Document.Uuid}, pago {x.Link.PaymentNumber}, parcialidad {x.Link.Installment}: "
                    + ((x.Rep.Review == ReviewState.Excluido || x.Rep.BlocksReview || repSatBlocks)
                        ? "con exclusión, incidencias o estatus SAT pendiente; requiere resolverlas." : "requiere confirmación documental y fiscal.");
            }
            result.Add(item.Id, message);
        }
        return result;
    }
    /// <summary>
    /// Uppercases the UUID and drops the time of day; currency must match exactly, and decimal
    /// equality ignores trailing zeros, so 10.5 and 10.50 give the same key.
    /// </summary>
    private static (string, DateTime, string, decimal) Key(string uuid, DateTime date, string currency, decimal amount)
        => (uuid.ToUpperInvariant(), date.Date, currency, amount);
}
