/*
 * Declares why a SAT batch stops and how receiving a package ends, including cancellation after
 * archiving.
 */
namespace ControlCfdiFiscal.Services;
internal enum SatBatchStopReason
{
    Completed, PendingReview, AccessExpired, FollowUpLimit, AccessRequired, PublicationFailed,
    UserStop, WindowClosed, WindowsLocked, WindowsLoggedOff, ScopeChanged, PreparationRejected, LocalFailure, OperationCancelled
}

public enum PackageReceiptOutcome
{
    Saved,
    Failed,
    CancelledAfterArchive
}
