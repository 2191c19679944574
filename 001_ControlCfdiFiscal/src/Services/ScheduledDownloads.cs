using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Models;

namespace ControlCfdiFiscal.Services;

internal enum ScheduledFrequency
{
    Daily,
    Weekly,
    Monthly
}

/// <summary>
/// Resolved relative to the date the scheduled run starts.
/// </summary>
internal enum ScheduledPeriod
{
    CurrentMonth,
    PreviousMonth
}

internal enum ScheduledOutcome
{
    PendingAuthorization,
    Pending,
    Running,
    WaitingSat,
    Review,
    Paused,
    Finished
}

/// <summary>
/// State of one submission session, separate from the scheduled run's own outcome.
/// </summary>
internal enum SubmissionSessionState
{
    AwaitingConsent,
    Ready,
    InProgress,
    NotSent,
    ReceiptAvailable,
    WithoutConfirmation,
    ResponseWithoutTracking,
    Closed
}
