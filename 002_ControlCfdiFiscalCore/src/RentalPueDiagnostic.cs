/*
 * Builds a read-only diagnostic of the dossier's I/PUE invoices against manually recorded payment
 * evidence, without computing or approving anything. Capture passes Build to
 * RentalLinkedIncomePaper.InspectSources as a callback, and the hash Build receives becomes the
 * snapshot's ContextSha256. Build picks the invoices, gathers their non-voided evidence, runs a
 * fixed set of checks that each add a coded issue, and keeps every invoice as a row whether or not
 * it has issues. ValidateCurrent rejects a snapshot that a fresh capture no longer matches, and
 * Describe renders a snapshot as Spanish text. The flags that would permit automatic use,
 * declaration or period completion are hard-coded false.
 */
using System.Globalization; using System.Security.Cryptography; using System.Text;
namespace ControlCfdiFiscal.Core;

public sealed record PueEvidenceObservation(
    Guid EvidenceId, DateTime DeclaredPaymentDate, decimal Amount, string Currency,
    RentalIncomeSourceIdentity SourceIdentity);

public sealed class RentalPueObservation
{
    public string InvoiceUuid { get; }
    public string XmlSha256 { get; }
    public DateTime IssuedAt { get; }
    public IReadOnlyList<PueEvidenceObservation> Evidence { get; }
    public IReadOnlyList<PueDiagnosticIssue> Issues { get; }
    public bool AutomaticUseAllowed => false;
    /// <summary>
    /// Materializes both sequences once, so the observation no longer depends on the dossier. Each
    /// evidence item gets a source identity derived from this invoice's UUID and the evidence Id.
    /// </summary>
    internal RentalPueObservation(ImportedDocument entry,
        IEnumerable<ManualPaymentEvidence> evidence, IEnumerable<PueDiagnosticIssue> issues)
    {
        InvoiceUuid = entry.Document.Uuid; XmlSha256 = entry.Sha256;
        IssuedAt = entry.Document.IssuedAt;
        Evidence = Array.AsReadOnly(evidence.Select(e =>
            new PueEvidenceObservation(e.Id, e.PaymentDate, e.Amount, e.Currency,
                RentalIncomeSourceIdentity.ForManualPueEvidence(
                    entry.Document.Uuid, e.Id))).ToArray());
        Issues = Array.AsReadOnly(issues.ToArray());
    }
}

public sealed record PueDiagnosticIssue(string Code, string Detail);

public sealed class RentalPueDiagnosticSnapshot
{
    public TaxpayerProfile Profile { get; }
    public string ContextSha256 { get; }
    /// <summary>
    /// Set when the snapshot is constructed. ValidateCurrent does not compare it, so a recapture at
    /// a later time still matches when hash and profile are unchanged.
    /// </summary>
    public DateTimeOffset ObservedUtc { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<RentalPueObservation> Invoices { get; }
    public bool ReadyForDeclaration => false;
    public bool CompletePeriod => false;
    internal RentalPueDiagnosticSnapshot(TaxpayerProfile profile, string hash,
        IEnumerable<RentalPueObservation> rows)
    { Profile = profile; ContextSha256 = hash; Invoices = Array.AsReadOnly(rows.ToArray()); }
}

public static class RentalPueDiagnostic
{
    public const string Version = "PF_RENTAL_PUE_DIAGNOSTIC_1";
    public static RentalPueDiagnosticSnapshot Capture(Dossier dossier)
        => RentalLinkedIncomePaper.InspectSources(dossier, Build);

    /// <summary>
    /// Runs a full new Capture and compares only the context hash and the profile (using !=). Any
    /// difference throws, so callers must recapture rather than reuse an older snapshot.
    /// </summary>
    public static void ValidateCurrent(Dossier dossier, RentalPueDiagnosticSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var now = Capture(dossier);
        if (now.ContextSha256 != snapshot.ContextSha256 || now.Profile != snapshot.Profile)
            throw new ArgumentException(
                "Cambió el expediente o su historial. Actualiza el diagnóstico PUE; no reutilices la instantánea anterior.");
    }

    /// <summary>
    /// Ordinal and case-insensitive, and two nulls compare equal. Used for every RFC and UUID
    /// comparison below, so "abc-1" and "ABC-1" count as the same invoice.
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static RentalPueDiagnosticSnapshot Build(
        Dossier dossier, string hash)
    {
        // Evidence whose Id appears in any void record is dropped before matching, so voided items
        // never count toward NO_EVIDENCE, MULTIPLE_EVIDENCE or the per-evidence checks.
        var voided = dossier.ManualPaymentVoids.Select(v => v.EvidenceId).ToHashSet();
        var rows = new List<RentalPueObservation>();
        // The type and payment-method tests are exact, case-sensitive comparisons. Ordering by
        // UUID keeps row order stable between captures.
        foreach (var entry in dossier.Documents.Where(e =>
            e.Document.Type == "I" && e.Document.PaymentMethod == "PUE")
            .OrderBy(e => e.Document.Uuid, StringComparer.OrdinalIgnoreCase))
        {
            var doc = entry.Document;
            var evidence = dossier.ManualPayments
                .Where(e => Same(e.InvoiceUuid, doc.Uuid) && !voided.Contains(e.Id))
                .OrderBy(e => e.Id).ToArray();
            var issues = new List<PueDiagnosticIssue>();
            // Checks do not short-circuit: every failing condition adds its own issue, so one
            // invoice can carry several codes.
            void add(bool condition, string code, string detail)
            { if (condition) issues.Add(new PueDiagnosticIssue(code, detail)); }
            // Passes only when the owner is the issuer and not also the receiver. A self-addressed
            // invoice, with issuer and receiver both equal to the profile RFC, is flagged.
            add(!Same(doc.IssuerRfc, dossier.Profile.Rfc) || Same(doc.ReceiverRfc, dossier.Profile.Rfc),
                "DIRECTION", "No es una factura emitida inequívocamente por el titular; no se trata como cobro de renta.");
            add(doc.Currency != "MXN" || doc.ExchangeRate is not (null or 1),
                "CURRENCY", "Fuera del alcance técnico inicial MXN; no se convierte moneda.");
            add(entry.Review != ReviewState.Revisado
                || entry.BlocksReview || doc.Findings.Any(f => f.BlocksReview),
                "REVIEW", "Revisión documental pendiente, excluida o con incidencias bloqueantes.");
            var h = entry.SatHistory;
            // Local SAT history must exist and belong to this exact UUID and XML hash. Both the
            // stored assessment and the reinterpreted last response must also not block automatic
            // use.
            add(h is null || !Same(h.Uuid, doc.Uuid) || !Same(h.XmlSha256, entry.Sha256)
                || SatCalculationPolicy.Evaluate(h.CurrentAssessment, false).BlockAutomaticUse
                || h.LastResponse is null || SatCalculationPolicy.Evaluate(
                    SatResponseInterpreter.Interpret(h.LastResponse), false).BlockAutomaticUse,
                "SAT", "Evidencia SAT local ausente, adversa o inconsistente. No se consultó el servicio ni se certifica vigencia actual.");
            add(doc.Discount != 0 || doc.Concepts.Any(c => c.Discount != 0),
                "DISCOUNT", "Descuentos pendientes de tratamiento fuera de este diagnóstico inicial.");
            // Checks both directions: relations declared by this invoice and any other document
            // that relates to it.
            add(doc.Relations.Count != 0 || dossier.Documents.Any(e =>
                    e.Document.Relations.Any(r => Same(r.Uuid, doc.Uuid))),
                "RELATION", "Existe una relación, sustitución o ajuste documental que requiere revisión separada.");
            add(doc.Complements.Any(c => c != "TimbreFiscalDigital"),
                "COMPLEMENT", "Complementos adicionales fuera del alcance técnico inicial.");
            add(dossier.Documents.Any(e => e.Document.Payments.Any(
                    p => Same(p.InvoiceUuid, doc.Uuid))),
                "REP", "Hay una relación REP con esta factura; no duplicar ni mezclar su cobro en el flujo PUE.");
            add(dossier.ManualRepDecisions.Any(d => Same(d.InvoiceUuid, doc.Uuid)),
                "LINK_HISTORY", "Existe historial de vínculo REP, incluso anulado o invalidado; revisar antes de otro tratamiento.");
            // Exactly one active evidence item avoids both of these issues. Zero and several are
            // each flagged, and several are never summed.
            add(evidence.Length == 0, "NO_EVIDENCE", "No hay evidencia manual activa. PUE no acredita cobro ni importe cero.");
            add(evidence.Length > 1, "MULTIPLE_EVIDENCE", "Hay más de una evidencia activa; no se suman ni se decide automáticamente entre ellas.");
            // Each evidence item is checked separately, so with two items the same code can appear
            // twice.
            foreach (var e in evidence)
            {
                add(!dossier.Profile.Contains(e.PaymentDate), "PAYMENT_PERIOD",
                    $"La fecha declarada {e.PaymentDate:yyyy-MM-dd} está fuera del periodo; no se sustituye por la fecha de emisión.");
                // Requires the same calendar month as issuance and no earlier date. For an invoice
                // issued 2026-03-15, payment on 2026-03-20 passes, while 2026-03-10 and 2026-04-01
                // are both flagged.
                add(e.PaymentDate.Year != doc.IssuedAt.Year || e.PaymentDate.Month != doc.IssuedAt.Month
                    || e.PaymentDate.Date < doc.IssuedAt.Date, "PAYMENT_TIMING",
                    "Cobro declarado anterior a emisión o en otro mes: requiere tratamiento separado; no se declara inválido el CFDI.");
                // Requires evidence and invoice both in MXN, an amount exactly equal to a positive
                // total. A partial payment of 5800 on a total of 11600 is flagged.
                add(e.Currency != "MXN" || e.Currency != doc.Currency || e.Amount != doc.Total || doc.Total <= 0,
                    "AMOUNT", "Moneda o importe declarado no coincide con una liquidación íntegra MXN; no se calcula una base desde el total.");
            }
            rows.Add(new RentalPueObservation(entry, evidence, issues));
        }
        return new RentalPueDiagnosticSnapshot(dossier.Profile, hash, rows);
    }

    public static string Describe(RentalPueDiagnosticSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Evidence amounts are formatted with the invariant culture to two decimals, so output
        // does not vary with the machine locale.
        var textBuilder = new StringBuilder("DIAGNÓSTICO PUE · SIN CÁLCULO NI APROBACIÓN\n");
        textBuilder.AppendLine($"{snapshot.Profile.Period} · {Version} · instantánea UTC {snapshot.ObservedUtc:O}.");
        textBuilder.AppendLine($"Facturas I/PUE presentes, emitidas o recibidas y de cualquier fecha: {snapshot.Invoices.Count}. No representa ingresos del mes ni cobertura completa.");
        foreach (var invoice in snapshot.Invoices)
        {
            textBuilder.AppendLine($"Factura {invoice.InvoiceUuid} · emisión {invoice.IssuedAt:yyyy-MM-dd} · XML SHA-256 {invoice.XmlSha256}.");
            foreach (var e in invoice.Evidence)
                textBuilder.AppendLine($"Evidencia manual {e.EvidenceId:D} · fecha DECLARADA {e.DeclaredPaymentDate:yyyy-MM-dd} · importe declarado {e.Amount.ToString("0.00", CultureInfo.InvariantCulture)} {e.Currency}. No es base fiscal.");
            // The caveat line is printed only for invoices with no issues.
            if (invoice.Issues.Count == 0)
                textBuilder.AppendLine("Datos documentales coincidentes en estas comprobaciones limitadas; soporte de cobro, naturaleza de renta, conceptos, impuestos, retenciones y requisitos fiscales SIN validar.");
            foreach (var issue in invoice.Issues)
                textBuilder.AppendLine($"[{issue.Code}] {issue.Detail}");
        }
        textBuilder.AppendLine("Todas las facturas permanecen FUERA del cálculo conectado. No se infiere cobro, régimen, arrendamiento ni deducibilidad desde PUE, referencia manual, clave de producto o Vigente. No se adjuntó ni verificó soporte bancario.");
        textBuilder.AppendLine("No se reservan fuentes entre papeles/copias, no se suman importes ni se aprueba el periodo. Cero observaciones/incidencias NO significa ingreso o impuesto cero ni elegibilidad. No se modifica el expediente, consulta SAT, factura, cancela ni declara nada.");
        textBuilder.AppendLine("Instantánea, no vigilancia continua: vuelve a observar tras cualquier cambio. Este diagnóstico no se guarda en la captura de selección ni se incorpora a su resultado/TXT.");
        return textBuilder.ToString();
    }
}
