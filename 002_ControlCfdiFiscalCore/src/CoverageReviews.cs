using System;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

/// <summary>Immutable requirement version and snapshot identities used by one review; neither value proves SAT applicability.</summary>
public sealed record CoverageReviewCandidate(
    TaxpayerProfile Profile,
    int Month,
    CoverageObligation Obligation,
    string RequirementsVersion,
    DocumentaryPeriodRow Snapshot,
    string SnapshotSha256,
    string ContextSha256);

/// <summary>Immutable, nondestructive operator review of a coverage context. It never declares completeness or tax-calculation readiness.</summary>
public sealed record CoverageReview(
    Guid Id,
    CoverageReviewCandidate Source,
    CoverageReviewExtent Extent,
    string Reason,
    string Actor,
    DateTimeOffset RecordedUtc)
{
    /// <summary>
    /// Always false whatever the extent, reason or actor: a review records an operator judgement
    /// about coverage and must never be read as a signal that tax calculation may proceed.
    /// </summary>
    public bool ReadyForTaxCalculation => false;
    /// <summary>
    /// Always false as well, so no review, however broad its extent, can mark the month's document
    /// collection as complete for the obligation.
    /// </summary>
    public bool PeriodComplete => false;
}

/// <summary>Nondestructive retraction of an exact-context review. It is an operator assertion, not proof about the original facts.</summary>
public sealed record CoverageReviewVoid(Guid ReviewId, string Reason, string Actor, DateTimeOffset RecordedUtc);

/// <summary>Explicit invalidation of an exact coverage review.</summary>
public sealed record CoverageReviewInvalidation(Guid ReviewId, string Reason, DateTimeOffset RecordedUtc);

/// <summary>Current visibility of an exact review.</summary>
public sealed record CoverageReviewView(CoverageReview Review, CoverageReviewState State, string? Detail);
