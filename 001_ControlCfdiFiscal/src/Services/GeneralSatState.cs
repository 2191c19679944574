/*
 * Declares plain state enums for request, tracking, package and batch progress, the operation
 * phases, and the reason follow-up stopped.
 */
namespace ControlCfdiFiscal.Services;
enum GeneralSatRequestState
{ NotAttempted, InProgress, AwaitingVerification, Unconfirmed, ResponseWithoutTracking, Rejected305, Damaged }

enum GeneralSatTrackingState
{
    AwaitingReceipt, Busy, ReadyToCheck, Waiting, RetryLater, PackagesAvailable,
    Empty, Rejected, Expired, Error, NeedsReview, Damaged
}
enum GeneralSatPackageState { AwaitingVerification, NoPackages, NeedsReview, Busy, Ready, Saved, Unconfirmed, Damaged }
enum GeneralSatBatchState { Connecting, Waiting, Finished, NeedsAttention, CycleLimit, Publishing, Expired, Blocked, Uncertain }
/// <summary>
/// Members get the values 0, 1 and 2 in declaration order, so reordering them changes any stored or
/// compared number.
/// </summary>
enum GeneralSatOperationPhase { Requests, Verification, Packages }
enum GeneralSatFollowUpStop { StateReached, CycleLimit }
