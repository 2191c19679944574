/*
 * Keeps an append-only record, inside a Dossier, of user-declared coverage reviews per month and
 * obligation, with separate lists of voids and invalidations that mark reviews without removing
 * them. Capture re-reads each stored XML, checks it still matches its stored hash and parsed form,
 * then snapshots that month's coverage row together with digests of the row and of the whole
 * dossier context. Add captures again and compares digests before appending, so nothing changed
 * between preview and registration. Views derives each review's state from voids, stored
 * invalidations and a context digest recomputed now; Refresh persists invalidations for stale
 * reviews, and Describe renders the views as text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Registro local de NO ACTIVIDAD o REVISIÓN INCOMPLETA por el referente usuario.
///
/// La revisión ACOTADA es deliberadamente conservadora, se acota a referencias LOCALES y
/// NO acredita completitud, impuestos ni prescripción.
/// </summary>
public static class CoverageReviewLedger
{
    /// <summary>
    /// Caps each of the three review lists; it is also passed to Text as the maximum length of
    /// reason strings.
    /// </summary>
    public const int MaxEntries = 1000;

    /// <summary>
    /// Builds a candidate without mutating the dossier; Add calls it a second time so any drift
    /// since the user saw the candidate is caught.
    /// </summary>
    public static CoverageReviewCandidate Capture(Dossier dossier, int month, CoverageObligation obligation)
    {
        Validate(dossier);
        Scope(dossier.Profile, month, obligation);
        foreach (var document in dossier.Documents)
        {
            // The hash is recomputed from the raw bytes on every capture and compared
            // case-insensitively with the stored Sha256, so any edited XML aborts the capture.
            var raw = System.Convert.ToHexString(SHA256.HashData(document.OriginalXml));
            if (!Same(raw, document.Sha256))
                throw new ArgumentException("El XML cambió; no se puede registrar la revisión.");
            try
            {
                // Compares JSON of a fresh parse with JSON of the stored Document, catching a
                // stored reading that no longer matches its XML; only format, XML and overflow
                // errors are rewrapped, and any other exception propagates unchanged.
                if (JsonSerializer.Serialize(new CfdiReader().Read(document.OriginalXml)) != JsonSerializer.Serialize(document.Document))
                    throw new ArgumentException("Reabre el expediente: la lectura no coincide con el XML.");
            }
            catch (Exception ex) when (ex is FormatException or System.Xml.XmlException or OverflowException)
            {
                throw new ArgumentException("El XML no permite preparar esta revisión.");
            }
        }
        // Single throws if the coverage build has no row, or several rows, for the month; Scope
        // has already limited month to 1..profile.Month.
        var row = DocumentaryPeriodCoverage.Build(dossier).Months.Single(x => x.Month == month);
        // The context digest covers the profile, catalog literal, documents and manual payment and
        // REP records, so a later change to any of them makes Views report the review as needing
        // re-review.
        var context = Context(dossier);
        var candidate = new CoverageReviewCandidate(
            dossier.Profile, month, obligation, "PF_GENERAL_2026_REVISION_20260922_1",
            row, Digest(row), context);
        // Running the same check Validate applies to stored reviews guarantees a candidate is
        // never accepted here and rejected on reload.
        ValidateSource(candidate);
        return candidate;
    }

    public static CoverageReview Add(
        Dossier dossier,
        CoverageReviewCandidate expected,
        CoverageReviewExtent extent,
        string reason,
        string actor)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Reason may be up to MaxEntries (1000) characters; actor uses Text's default limit of
        // 128.
        Text(reason, MaxEntries); Text(actor);
        if (!Enum.IsDefined(extent)) throw new ArgumentException("Alcance de revisión desconocido.");
        // Capture also runs Validate on the dossier and re-verifies every XML.
        var current = Capture(dossier, expected.Month, expected.Obligation);
        // Digest serializes the whole candidate, including snapshot and context digests, so any
        // change to evidence, profile or period since the preview rejects the registration.
        if (!Same(Digest(expected), Digest(current)))
            throw new ArgumentException("Cambió la evidencia o el periodo. Actualiza y vuelve a revisar.");
        // Claiming the references were reviewed needs at least one reference; with zero references
        // the user can only document missing evidence, never declare the period empty.
        if (extent == CoverageReviewExtent.ReferenciasLocalesRevisadas &&
            current.Snapshot.References.Count == 0)
        {
            throw new ArgumentException("No hay referencias de flujo para revisar. Sólo puedes documentar faltantes; no declarar cero.");
        }
        // Voided reviews stay in CoverageReviews, so they still count toward MaxEntries but no
        // longer block a new review for the same month and obligation.
        var voids = dossier.CoverageReviewVoids.Select(x => x.ReviewId).ToHashSet();
        if (dossier.CoverageReviews.Count >= MaxEntries ||
            dossier.CoverageReviews.Any(x => !voids.Contains(x.Id) && x.Source.Month == expected.Month && x.Source.Obligation == expected.Obligation))
        {
            throw new ArgumentException("Existe una revisión sin anular para este mes/obligación o se alcanzó el límite. Anula antes de reemplazar; se conserva el historial.");
        }
        var now = DateTimeOffset.UtcNow;
        // Refuses to record a review timestamped before any existing one, which would happen if
        // the machine clock moved backwards.
        if (dossier.CoverageReviews.Any(x => now < x.RecordedUtc))
            throw new ArgumentException("Comprueba el reloj del equipo.");
        var item = new CoverageReview(Guid.NewGuid(), current, extent, reason.Trim(), actor.Trim(), now);
        dossier.CoverageReviews.Add(item);
        // Raises FormatVersion to at least 6, which Validate demands whenever any review, void or
        // invalidation is present.
        dossier.FormatVersion = Math.Max(6, dossier.FormatVersion);
        dossier.Log("Registrar revisión local de cobertura", item.Id.ToString(),
            "Referencias locales y faltantes; no acredita periodo completo, cero ni aprobación fiscal.",
            actor.Trim());
        return item;
    }

    /// <summary>
    /// Marks a review as voided by appending a void record; the review itself stays in the list as
    /// history.
    /// </summary>
    public static void Void(Dossier dossier, Guid id, string reason, string actor)
    {
        Validate(dossier); Text(reason, MaxEntries); Text(actor);
        var item = dossier.CoverageReviews.SingleOrDefault(x => x.Id == id) ??
            throw new ArgumentException("Revisión inexistente.");
        // A review can be voided only once; Validate rejects a second void for the same id.
        if (dossier.CoverageReviewVoids.Any(x => x.ReviewId == id)) throw new ArgumentException("Revisión ya anulada.");
        var now = DateTimeOffset.UtcNow;
        // Keeps the void no earlier than the review, the same ordering Validate checks on load.
        if (now < item.RecordedUtc) throw new ArgumentException("Comprueba el reloj del equipo.");
        dossier.CoverageReviewVoids.Add(new CoverageReviewVoid(id, reason.Trim(), actor.Trim(), now));
        dossier.Log("Anular revisión local de cobertura", id.ToString(), "Original conservado. Motivo: " + reason.Trim(), actor.Trim());
    }

    public static IReadOnlyList<CoverageReviewView> Views(Dossier dossier)
    {
        Validate(dossier);
        // Returning early skips Context, which re-hashes every XML in the dossier.
        if (dossier.CoverageReviews.Count == 0) return Array.Empty<CoverageReviewView>();
        var context = Context(dossier);
        return dossier.CoverageReviews.Select(x =>
        {
            // States are checked in precedence order: void, then stored invalidation, then live
            // context mismatch, else registered; a voided review whose context later changed still
            // shows as Anulada.
            var void_ = dossier.CoverageReviewVoids.FirstOrDefault(v => v.ReviewId == x.Id);
            if (void_ is not null) return new CoverageReviewView(x, CoverageReviewState.Anulada, void_.Reason);
            var invalidation = dossier.CoverageReviewInvalidations.FirstOrDefault(i => i.ReviewId == x.Id);
            if (invalidation is not null) return new CoverageReviewView(x, CoverageReviewState.RequiereNuevaRevision, invalidation.Reason);
            // Compares the context captured at registration with one recomputed now, and also
            // checks that the profile and catalog literal are unchanged.
            if (!Same(x.Source.ContextSha256, context) || x.Source.Profile != dossier.Profile ||
                x.Source.RequirementsVersion != "PF_GENERAL_2026_REVISION_20260922_1")
            {
                return new CoverageReviewView(x, CoverageReviewState.RequiereNuevaRevision,
                    "Cambió el perfil, catálogo o evidencia del expediente. Anula y revisa de nuevo; no reactivar automáticamente.");
            }
            return new CoverageReviewView(x, CoverageReviewState.RegistradaSinAprobacionFiscal,
                "Declaración local registrada. No acredita integridad del periodo, ausencia de actividad ni impuestos.");
        }).ToArray();
    }

    /// <summary>
    /// Turns the transient "needs re-review" state from Views into stored invalidations, so the
    /// state persists even if the context later returns to what it was.
    /// </summary>
    public static void Refresh(Dossier dossier, string actor)
    {
        if (dossier.CoverageReviews.Count == 0) return;
        foreach (var view in Views(dossier))
        {
            if (view.State != CoverageReviewState.RequiereNuevaRevision) continue;
            // Views already reports reviews with stored invalidations as needing re-review;
            // skipping them keeps at most one invalidation per review, as Validate requires.
            if (dossier.CoverageReviewInvalidations.Any(x => x.ReviewId == view.Review.Id)) continue;
            var now = DateTimeOffset.UtcNow;
            // Throwing here leaves any invalidations already added earlier in this loop in the
            // dossier.
            if (now < view.Review.RecordedUtc)
                throw new ArgumentException("Comprueba el reloj del equipo antes de invalidar la revisión.");
            dossier.CoverageReviewInvalidations.Add(new CoverageReviewInvalidation(view.Review.Id, view.Detail, now));
            dossier.Log("Revisión de cobertura invalidada", view.Review.Id.ToString(), view.Detail, actor);
        }
    }

    /// <summary>
    /// Checks list presence, size limits, format version, per-item fields and cross-references;
    /// Capture, Void and Views all call it first.
    /// </summary>
    public static void Validate(Dossier dossier)
    {
        FiscalProposalLedger.Validate(dossier);
        if (dossier.CoverageReviews is null || dossier.CoverageReviewVoids is null || dossier.CoverageReviewInvalidations is null ||
            dossier.CoverageReviews.Count > MaxEntries || dossier.CoverageReviewVoids.Count > MaxEntries ||
            dossier.CoverageReviewInvalidations.Count > MaxEntries ||
            (dossier.CoverageReviews.Count + dossier.CoverageReviewVoids.Count + dossier.CoverageReviewInvalidations.Count > 0 &&
             dossier.FormatVersion < 6))
        {
            throw new ArgumentException("Formato o cantidad de revisiones de cobertura incompatible.");
        }
        var byId = new Dictionary<Guid, CoverageReview>();
        foreach (var item in dossier.CoverageReviews)
        {
            // Ids must be non-empty and unique, the extent defined, and the timestamp non-default
            // UTC.
            if (item is null || item.Id == Guid.Empty || !byId.TryAdd(item.Id, item) ||
                !Enum.IsDefined(item.Extent) || !Time(item.RecordedUtc))
            {
                throw new ArgumentException("Revisión de cobertura inconsistente.");
            }
            ValidateSource(item.Source);
            Text(item.Reason, MaxEntries); Text(item.Actor);
            if (item.Extent == CoverageReviewExtent.ReferenciasLocalesRevisadas && item.Source.Snapshot.References.Count == 0)
                throw new ArgumentException("No se puede revisar referencias inexistentes ni declarar cero.");
        }
        var voids = new HashSet<Guid>();
        foreach (var item in dossier.CoverageReviewVoids)
        {
            // Each void must reference an existing review, appear at most once per review, and not
            // predate that review.
            if (item is null || !voids.Add(item.ReviewId) || !byId.TryGetValue(item.ReviewId, out var review) ||
                !Time(item.RecordedUtc) || item.RecordedUtc < review.RecordedUtc)
                throw new ArgumentException("Anulación de cobertura inconsistente.");
            Text(item.Reason, MaxEntries); Text(item.Actor);
        }
        var invalidated = new HashSet<Guid>();
        foreach (var item in dossier.CoverageReviewInvalidations)
        {
            if (item is null || !invalidated.Add(item.ReviewId) || !byId.TryGetValue(item.ReviewId, out var review) ||
                !Time(item.RecordedUtc) || item.RecordedUtc < review.RecordedUtc)
                throw new ArgumentException("Invalidación de cobertura inconsistente.");
            Text(item.Reason, MaxEntries);
        }
        // The same uniqueness rule Add enforces: at most one unvoided review per month and
        // obligation.
        if (dossier.CoverageReviews.Where(x => !voids.Contains(x.Id))
            .GroupBy(x => (x.Source.Month, x.Source.Obligation)).Any(x => x.Count() > 1))
            throw new ArgumentException("Revisiones duplicadas de cobertura sin anular.");
    }

    /// <summary>
    /// Checks a candidate's scope, snapshot bounds and snapshot digest, then each reference and the
    /// group counts derived from them.
    /// </summary>
    private static void ValidateSource(CoverageReviewCandidate source)
    {
        if (source is null) throw new ArgumentException("Contexto de revisión ausente.");
        Scope(source.Profile, source.Month, source.Obligation);
        Text(source.RequirementsVersion, 128);
        var row = source.Snapshot;
        // RequiredForMonthlyVat must be true exactly when the month equals profile.Month, and the
        // snapshot digest recomputed now must equal the stored one.
        if (row is null || row.Month != source.Month || row.RequiredForMonthlyVat != (source.Month == source.Profile.Month) ||
            row.XmlIssued < 0 || row.References is null || row.Groups is null ||
            row.References.Count > 10000 || row.Groups.Count > 20 ||
            !Hash(source.ContextSha256) || !Hash(source.SnapshotSha256) || !Same(source.SnapshotSha256, Digest(row)))
            throw new ArgumentException("Instantánea de cobertura inconsistente o excesiva.");
        foreach (var reference in row.References)
        {
            // Each reference needs a known kind, non-empty GUID ids, a 64-hex XML hash, a date in
            // the profile year and source month, and values from fixed currency and direction
            // sets; REP needs a positive payment number and an installment, while Captura must
            // have no payment number.
            if (reference is null ||
                reference.Kind is not ("Captura" or "REP") ||
                !Guid.TryParse(reference.Id, out var id) || id == Guid.Empty ||
                !Hash(reference.XmlSha256) ||
                !Guid.TryParse(reference.InvoiceUuid, out var invoice) || invoice == Guid.Empty ||
                reference.Date.Year != source.Profile.Year || reference.Date.Month != source.Month ||
                reference.Currency is not ("MXN" or "USD" or "EUR" or "Moneda fuera de alcance") ||
                reference.Direction is not ("Cobro" or "Pago" or "Dirección no resuelta") ||
                (reference.Kind == "REP" && (reference.PaymentNumber is not > 0 || string.IsNullOrWhiteSpace(reference.Installment))) ||
                (reference.Kind == "Captura" && reference.PaymentNumber is not null))
                throw new ArgumentException("Referencia histórica de cobertura inconsistente.");
        }
        // Recomputes per-(currency, direction) counts in ordinal order; for example two Captura
        // and one REP in MXN Cobro, one of them voided, give (MXN, Cobro, 2, 1, 1, 0).
        var expectedGroups = row.References
            .GroupBy(x => (x.Currency, x.Direction))
            .OrderBy(x => x.Key.Currency, StringComparer.Ordinal).ThenBy(x => x.Key.Direction, StringComparer.Ordinal)
            .Select(x => new PeriodEvidenceGroup(x.Key.Currency, x.Key.Direction,
                x.Count(y => y.Kind == "Captura"), x.Count(y => y.Kind == "REP"), x.Count(y => y.Voided),
                x.Count(y => y.Excluded)))
            .ToArray();
        // The stored groups are compared element by element in sequence, so both content and order
        // must match.
        if (!expectedGroups.SequenceEqual(row.Groups))
            throw new ArgumentException("Conteos de instantánea inconsistentes.");
    }

    /// <summary>
    /// ISR reviews allow any month from 1 to profile.Month, while IVA allows only profile.Month;
    /// with profile.Month 4, ISR for month 3 passes and IVA for month 3 throws.
    /// </summary>
    private static void Scope(TaxpayerProfile profile, int month, CoverageObligation obligation)
    {
        if (!DocumentaryPeriodCoverage.Supports(profile) || !Enum.IsDefined(obligation) || month < 1 || month > profile.Month ||
            (obligation == CoverageObligation.Iva && month != profile.Month))
        {
            throw new ArgumentException("Revisión local PF 2026: ISR por mes desde enero, IVA sólo del mes seleccionado. No valida pertenencia al régimen.");
        }
    }

    /// <summary>
    /// Sorting documents by UUID and each collection by id makes the digest independent of list
    /// order; raw XML hashes are included alongside the stored ones.
    /// </summary>
    private static string Context(Dossier dossier) => Digest(new
    {
        version = 1,
        profile = dossier.Profile,
        catalog = "PF_GENERAL_2026_REVISION_20260922_1",
        docs = dossier.Documents.OrderBy(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase)
            .Select(x => new { stored = x.Sha256, raw = System.Convert.ToHexString(SHA256.HashData(x.OriginalXml)), x.Document, x.Findings, x.Review, x.ReviewReason, x.SatHistory }),
        payments = dossier.ManualPayments.OrderBy(x => x.Id), ppd = dossier.ManualPaymentVoids.OrderBy(x => x.EvidenceId),
        rep = dossier.ManualRepDecisions.OrderBy(x => x.Id), repVoids = dossier.ManualRepDecisionVoids.OrderBy(x => x.DecisionId),
        corrections = dossier.ManualRepDecisionInvalidations.OrderBy(x => x.DecisionId),
    });

    /// <summary>
    /// Returns the uppercase-hex SHA-256 of the value's UTF-8 JSON; the serialized buffer is zeroed
    /// afterwards even if hashing throws.
    /// </summary>
    private static string Digest(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        try { return System.Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Case-insensitive, so a hash stored in lowercase still equals the uppercase output of Digest.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only exactly 64 hex characters, the length of a hex SHA-256.
    /// </summary>
    private static bool Hash(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Rejects the default value and any non-UTC offset.
    /// </summary>
    private static bool Time(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;
    /// <summary>
    /// Requires non-blank text within max length and without control characters, which also keeps
    /// it on one line.
    /// </summary>
    private static void Text(string value, int max = 128)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > max || value.Any(char.IsControl))
            throw new ArgumentException("Motivo o responsable obligatorio, en una línea y dentro del límite.");
    }

    /// <summary>Bitácora y descargas con la misma base revisada. No contiene montos ni información bancaria.</summary>
    public static string Describe(Dossier dossier)
    {
        // Every report starts with this disclaimer header, even when there are no reviews.
        var text = new StringBuilder("REVISIONES LOCALES DE COBERTURA · NO ACREDITAN PERIODO COMPLETO NI CERO\n");
        foreach (var view in Views(dossier))
        {
            var item = view.Review;
            // The month is zero-padded to two digits, so month 3 prints as 03 after the year.
            text.AppendLine($"{item.Id} · {item.Source.Profile.Year}-{item.Source.Month:00} · {item.Source.Obligation} · {item.Extent} · {view.State}.");
            text.AppendLine($"Motivo: {item.Reason} · Registró: {item.Actor} · UTC {item.RecordedUtc:O}. {view.Detail}");
            text.AppendLine($"Referencias observadas: {item.Source.Snapshot.References.Count}; XML emitidos: {item.Source.Snapshot.XmlIssued}; catálogo {item.Source.RequirementsVersion}; contexto {item.Source.ContextSha256}; instantánea {item.Source.SnapshotSha256}.");
        }
        // Views returns an empty list in this case, so this line follows the header directly.
        if (dossier.CoverageReviews.Count == 0)
            text.AppendLine("Sin revisiones registradas. El inventario automático no sustituye este registro.");
        return text.ToString();
    }
}
