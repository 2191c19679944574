/*
 * Dossier keeps one taxpayer's imported documents, import outcomes, a numbered audit trail and
 * lists of manual and derived fiscal records. Its two mutating methods change a document, write an
 * audit entry through Log, then call the ledger Refresh methods so that dependent records follow
 * the change. OfficeReportBrandInfo derives display text and flags from office branding data.
 * OfficeReportBrand fetches that data from a replaceable provider and caches the result for five
 * seconds under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core;

public sealed record ImportOutcome(string FileName, string Status, string Detail, string Hash = "");
public sealed record AuditEntry(long Sequence, DateTimeOffset At, string Actor, string Action, string Reference, string Detail);

public sealed class Dossier
{
    public TaxpayerProfile Profile { get; init; }

    [JsonInclude]
    public int FormatVersion { get; internal set; } = 1;

    public List<ImportedDocument> Documents { get; init; } = new();
    public List<ImportOutcome> Outcomes { get; init; } = new();
    public List<AuditEntry> Audit { get; init; } = new();
    public List<ManualPaymentEvidence> ManualPayments { get; init; } = new();
    public List<ManualPaymentVoid> ManualPaymentVoids { get; init; } = new();
    public List<ManualRepDecision> ManualRepDecisions { get; init; } = new();
    public List<ManualRepDecisionVoid> ManualRepDecisionVoids { get; init; } = new();
    public List<ManualRepDecisionInvalidation> ManualRepDecisionInvalidations { get; init; } = new();
    public List<FiscalProposal> FiscalProposals { get; init; } = new();
    public List<FiscalProposalVoid> FiscalProposalVoids { get; init; } = new();
    public List<FiscalProposalInvalidation> FiscalProposalInvalidations { get; init; } = new();
    public List<CoverageReview> CoverageReviews { get; init; } = new();
    public List<CoverageReviewVoid> CoverageReviewVoids { get; init; } = new();
    public List<CoverageReviewInvalidation> CoverageReviewInvalidations { get; init; } = new();
    public List<IvaAllocationRecord> IvaAllocations { get; init; } = new();
    public List<IvaAllocationVoid> IvaAllocationVoids { get; init; } = new();
    public List<IvaAllocationInvalidation> IvaAllocationInvalidations { get; init; } = new();

    /// <summary>
    /// The sequence is the list length plus one, so the first entry gets 1 and the eleventh gets
    /// 11. Times are taken in UTC.
    /// </summary>
    public void Log(string action, string reference, string detail, string actor) =>
        Audit.Add(new AuditEntry(Audit.Count + 1, DateTimeOffset.UtcNow, actor, action, reference, detail));

    public void RecordSatAttempt(string uuid, SatQueryAttempt attempt, string actor)
    {
        // The UUID is matched ignoring case. Single throws when no document matches or when
        // several do.
        var item = Documents.Single(x => string.Equals(x.Document.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
        // The result is discarded. The call runs before any state changes, so if it throws,
        // nothing is recorded.
        SatQueryExpression.FromDocument(item);
        // The history is created on the first attempt and reused after that.
        var history = item.SatHistory ?? new SatQueryHistory(item.Document.Uuid, item.Sha256, null);
        history.Append(item.Document.Uuid, item.Sha256, attempt);
        item.SatHistory = history;
        // Storing SAT history raises the format to at least 2 and never lowers it.
        FormatVersion = Math.Max(FormatVersion, 2);
        Log("Consulta de estatus SAT", item.Document.Uuid,
            attempt.Response is null
                ? "Intento fallido; respuestas previas conservadas, sin estatus actualizado."
                : "Respuesta registrada; no implica deducibilidad ni cierre fiscal.",
            actor);
        // The three ledgers are refreshed in this order after every attempt, failed ones included.
        SatReviewPolicy.Refresh(this, actor);
        RepReconciliation.Refresh(this, actor);
        CoverageReviewLedger.Refresh(this, actor);
    }

    public void SetReview(string uuid, ReviewState state, string reason, string actor)
    {
        // Rejects integers cast to ReviewState that name no member.
        if (!Enum.IsDefined(state)) throw new ArgumentException("Estado de revisión desconocido.");
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Escribe el motivo del cambio.");
        // Exact, case-sensitive match. Single throws on zero or several matches.
        var item = Documents.Single(x => x.Document.Uuid == uuid);
        // A blocked document may take any state except Revisado.
        if (item.BlocksReview && state == ReviewState.Revisado)
            throw new InvalidOperationException("Resuelve las incidencias bloqueantes antes de marcar este comprobante como revisado.");
        // The old state is captured first so the audit detail can read "previous → new".
        var previous = item.Review;
        item.Review = state;
        item.ReviewReason = reason.Trim();
        Log("Revisión", uuid, $"{previous} → {state}. Motivo: {item.ReviewReason}", actor);
        // Proposals are refreshed before coverage reviews.
        FiscalProposalLedger.Refresh(this, actor);
        CoverageReviewLedger.Refresh(this, actor);
    }
}

public sealed record OfficeReportBrandInfo(string Name, string Rfc, string Phone, string Email,
    byte[] LogoPng, string LogoPath, int LogoWidth, int LogoHeight)
{
    /// <summary>RFC, teléfono y correo en una línea; una parte vacía se omite junto con su separador.</summary>
    public string ContactLine => string.Join("  ·  ", new[]
        { Rfc.Length > 0 ? "RFC " + Rfc : "", Phone.Length > 0 ? "Tel. " + Phone : "", Email }.Where(part => part.Length > 0));

    /// <summary>El logotipo solo cuenta completo: bytes más su tamaño en píxeles.</summary>
    public bool HasLogo => LogoPng is { Length: > 0 } && LogoWidth > 0 && LogoHeight > 0;

    /// <summary>
    /// A name made only of whitespace counts as no name.
    /// </summary>
    public bool HasName => Name.Trim().Length > 0;

    /// <summary>
    /// A logo alone does not count as text.
    /// </summary>
    public bool HasText => HasName || ContactLine.Length > 0;
}

public static class OfficeReportBrand
{
    /// <summary>
    /// Serializes provider changes, cache reads and invalidation.
    /// </summary>
    private static readonly object Gate = new();
    private static Func<OfficeReportBrandInfo?>? provider;
    private static OfficeReportBrandInfo? cached;
    /// <summary>
    /// long.MinValue means nothing is cached.
    /// </summary>
    private static long cachedAt = long.MinValue;

    public static Func<OfficeReportBrandInfo?>? Provider
    {
        get { return provider; }
        // Changing the provider drops the cache, so the next Current call asks the new provider.
        set { lock (Gate) { provider = value; cachedAt = long.MinValue; cached = null; } }
    }

    public static OfficeReportBrandInfo? Current()
    {
        lock (Gate)
        {
            if (provider is null) return null;
            var now = Environment.TickCount64;
            // TickCount64 counts milliseconds, and a result cached at 10000 is reused until 14999.
            // A cached null is reused too.
            if (cachedAt != long.MinValue && unchecked(now - cachedAt) < 5000) return cached;
            OfficeReportBrandInfo? value;
            // A throwing provider yields null, which is cached for five seconds like any other
            // result.
            try { value = provider(); }
            catch (Exception) { value = null; }
            cached = value;
            cachedAt = now;
            return value;
        }
    }

    /// <summary>
    /// Forces the next Current call to query the provider, which stays in place.
    /// </summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            cachedAt = long.MinValue;
            cached = null;
        }
    }
}
