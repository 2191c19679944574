/*
 * Summarizes one local SAT download run from three lists of per-query rows (requests, tracking and
 * packages), each keyed by a criteria hash and tagged with a content kind. The derived properties
 * sort those rows into queries that need review and queries still pending, decide whether the CFDI
 * XML content is locally finished, and decide whether more network work may go ahead. Pending
 * counts subtract the review hashes, so a query in review is not also counted as pending. An
 * optional set of authorized criteria narrows which hashes the network checks consider, and when
 * it is absent every hash is allowed.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Resultado seguro de una ejecución local del ciclo de vida SAT.
///
/// La clasificación reconoce solamente que todas las consultas de descarga
/// persistidas están finalizadas localmente. No certifica cobertura completa
/// del ejercicio ni el resultado de las comprobaciones de integridad.
///
/// Su representación textual omite los identificadores SAT.
/// </summary>
internal sealed record GeneralSatWorkflowResult(
    GeneralSatWorkflowState State,
    string? FailureBeforeSend,
    DateTimeOffset? NextCheckUtc,
    IReadOnlyList<GeneralSatRequestProgress> Requests,
    IReadOnlyList<GeneralSatTrackingProgress> Tracking,
    IReadOnlyList<GeneralSatPackageProgress> Packages)
{
    /// <summary>
    /// Any one request, tracking row or package in a review state makes the whole result need
    /// review. Tracking states from Rejected upward are matched by enum order, so a new
    /// state declared after it is counted as review as well.
    /// </summary>
    internal bool HasReview =>
        Requests.Any(r => r.State is GeneralSatRequestState.Rejected305 or
            GeneralSatRequestState.ResponseWithoutTracking or GeneralSatRequestState.Damaged)
        || Tracking.Any(r => r.State is GeneralSatTrackingState.Rejected or
            GeneralSatTrackingState.Error ||
            r.State is >= GeneralSatTrackingState.Rejected)
        || Packages.Any(r => r.State == GeneralSatPackageState.NeedsReview ||
            r.State is GeneralSatPackageState.Damaged or GeneralSatPackageState.Unconfirmed);

    /// <summary>
    /// Uses the same predicates as HasReview but yields hashes, with duplicates when one query
    /// appears in several lists; callers deduplicate with ordinal comparison.
    /// </summary>
    private IEnumerable<string> ReviewKeys =>
        Requests.Where(r => r.State is GeneralSatRequestState.Rejected305 or
                GeneralSatRequestState.ResponseWithoutTracking or GeneralSatRequestState.Damaged)
            .Select(r => r.CriteriaHash)
        .Concat(Tracking.Where(r => r.State is GeneralSatTrackingState.Rejected or
                GeneralSatTrackingState.Error ||
            r.State is >= GeneralSatTrackingState.Rejected)
            .Select(r => r.CriteriaHash))
        .Concat(Packages.Where(r => r.State == GeneralSatPackageState.NeedsReview ||
                r.State is GeneralSatPackageState.Damaged or GeneralSatPackageState.Unconfirmed)
            .Select(r => r.CriteriaHash));

    /// <summary>
    /// Counts distinct queries, not rows: a hash whose request is Damaged and whose package is
    /// Unconfirmed counts once.
    /// </summary>
    internal int ReviewQueries => ReviewKeys.Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Example: hash A with Waiting tracking and a Ready package, and hash B with Busy tracking but
    /// a Damaged package, gives 1, because B is a review key and A counts once.
    /// </summary>
    internal int PendingQueries =>
        Tracking.Where(r => r.State is GeneralSatTrackingState.ReadyToCheck or
            GeneralSatTrackingState.Waiting or GeneralSatTrackingState.RetryLater or
            GeneralSatTrackingState.Busy)
            .Select(r => r.CriteriaHash)
        .Concat(Packages.Where(r => r.State == GeneralSatPackageState.Ready)
            .Select(r => r.CriteriaHash))
        .Except(ReviewKeys, StringComparer.Ordinal)
        .Distinct(StringComparer.Ordinal).Count();

    internal bool XmlLocallyFinished
    {
        get
        {
            // Only Cfdi rows are judged here, so metadata rows never change this result.
            var xmlRequests = Requests.Where(r =>
                r.Content == SatDownloadContent.Cfdi).ToArray();
            var xmlTracking = Tracking.Where(r =>
                r.Content == SatDownloadContent.Cfdi).ToArray();
            var xmlPackages = Packages.Where(r =>
                r.Content == SatDownloadContent.Cfdi).ToArray();
            // Request hashes form the reference set, and tracking and package hashes must match it
            // exactly, so a missing or extra hash makes the result false; duplicates are ignored
            // by SetEquals.
            var requestCriteria = xmlRequests.Select(r => r.CriteriaHash)
                .ToHashSet(StringComparer.Ordinal);
            // Every list must be non-empty, so an empty run is never reported as finished;
            // requests must all be AwaitingVerification, tracking PackagesAvailable or Empty, and
            // packages NoPackages or Saved.
            return xmlRequests.Length > 0 &&
                xmlRequests.All(r => r.State is GeneralSatRequestState.AwaitingVerification) &&
                xmlTracking.Length > 0 && requestCriteria.SetEquals(
                    xmlTracking.Select(r => r.CriteriaHash)) &&
                xmlTracking.All(r => r.State is GeneralSatTrackingState.PackagesAvailable or
                    GeneralSatTrackingState.Empty) && xmlPackages.Length > 0 && requestCriteria.SetEquals(
                    xmlPackages.Select(r => r.CriteriaHash)) && xmlPackages.All(r =>
                    r.State is GeneralSatPackageState.NoPackages or GeneralSatPackageState.Saved);
        }
    }

    /// <summary>
    /// Same rule as PendingQueries restricted to Metadata rows, but the review keys removed are not
    /// filtered by content.
    /// </summary>
    internal int PendingMetadataQueries => Tracking.Where(r =>
            r.Content == SatDownloadContent.Metadata && r.State is
                GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting or
                GeneralSatTrackingState.RetryLater or GeneralSatTrackingState.Busy)
        .Select(r => r.CriteriaHash)
        .Concat(Packages.Where(r => r.Content == SatDownloadContent.Metadata &&
            r.State == GeneralSatPackageState.Ready).Select(r => r.CriteriaHash))
        .Except(ReviewKeys, StringComparer.Ordinal).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Counts each metadata hash, from any of the three lists, that also appears among the review
    /// keys; because those keys span every content kind, a metadata hash also counts when it is in
    /// review under another content.
    /// </summary>
    internal int ReviewMetadataQueries => Requests.Where(r =>
            r.Content == SatDownloadContent.Metadata)
        .Select(r => r.CriteriaHash)
        .Concat(Tracking.Where(r => r.Content == SatDownloadContent.Metadata)
            .Select(r => r.CriteriaHash))
        .Concat(Packages.Where(r => r.Content == SatDownloadContent.Metadata)
            .Select(r => r.CriteriaHash))
        .Intersect(ReviewKeys, StringComparer.Ordinal).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Null means no restriction; when set, only hashes it contains may be acted on over the
    /// network, using the set's own comparer.
    /// </summary>
    internal IReadOnlySet<string>? AuthorizedCriteria { get; init; }
    internal bool NetworkScopeRestricted => AuthorizedCriteria is not null;
    private bool Allows(string key) => AuthorizedCriteria?.Contains(key) ?? true;
    /// <summary>
    /// Any single 305 rejection blocks new requests and switches folio checks to the stricter rule
    /// in AllowsExistingFolio.
    /// </summary>
    internal bool HasRejectedRequest305 => Requests.Any(r =>
        r.State == GeneralSatRequestState.Rejected305);
    /// <summary>
    /// After a 305 rejection, a hash passes only if it is authorized and has a request in
    /// AwaitingVerification; without one, authorization alone suffices.
    /// </summary>
    private bool AllowsExistingFolio(string key) => Allows(key) && (!HasRejectedRequest305 ||
        Requests.Any(r => r.CriteriaHash == key &&
            r.State == GeneralSatRequestState.AwaitingVerification));
    /// <summary>
    /// Requires a 305 rejection and no failure before sending; ReadyToCheck tracking is not counted
    /// here, only Waiting, RetryLater or Busy tracking, or a Ready package, for a folio that still
    /// passes.
    /// </summary>
    internal bool CanFollowAcceptedRequests =>
        HasRejectedRequest305 && FailureBeforeSend is null && (Tracking.Any(r =>
            AllowsExistingFolio(r.CriteriaHash) &&
            r.State is GeneralSatTrackingState.Waiting or GeneralSatTrackingState.RetryLater or
            GeneralSatTrackingState.Busy) || Packages.Any(r =>
            AllowsExistingFolio(r.CriteriaHash) && r.State == GeneralSatPackageState.Ready));
    /// <summary>
    /// New requests count only when there has been no 305 rejection. Unlike CanContinueSafely, this
    /// ignores State and FailureBeforeSend, and it also counts Waiting, RetryLater and Busy
    /// tracking as pending, not only ReadyToCheck.
    /// </summary>
    internal bool AuthorizedNetworkPending =>
        (!HasRejectedRequest305 && Requests.Any(r => Allows(r.CriteriaHash) &&
            r.State == GeneralSatRequestState.NotAttempted)) || Tracking.Any(r =>
            AllowsExistingFolio(r.CriteriaHash) &&
            r.State is GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting or
                GeneralSatTrackingState.RetryLater or GeneralSatTrackingState.Busy) ||
        Packages.Any(r => AllowsExistingFolio(r.CriteriaHash) &&
            r.State == GeneralSatPackageState.Ready);
    /// <summary>
    /// Needs a Pending state, no failure before sending and at least one request, then either an
    /// allowed NotAttempted request (only without a 305), ReadyToCheck tracking, or a Ready package
    /// for a folio that passes.
    /// </summary>
    internal bool CanContinueSafely => State == GeneralSatWorkflowState.Pending &&
        FailureBeforeSend is null && Requests.Count > 0 &&
        ((!HasRejectedRequest305 && Requests.Any(r => Allows(r.CriteriaHash) &&
            r.State == GeneralSatRequestState.NotAttempted)) || Tracking.Any(r =>
            AllowsExistingFolio(r.CriteriaHash) && r.State == GeneralSatTrackingState.ReadyToCheck) ||
        Packages.Any(r => AllowsExistingFolio(r.CriteriaHash) &&
            r.State == GeneralSatPackageState.Ready));

    /// <summary>
    /// Returns fixed text with no hashes or counts, so logging the record shows no SAT identifiers.
    /// </summary>
    public override string ToString() =>
        "Resultado local del ciclo SAT (identificadores omitidos; no acredita cobertura completa)";
}
