/*
 * Declares the value sets for scheduled downloads: how often a run repeats, which month it covers,
 * the outcomes a schedule reports, and the states of a submission session.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal enum ScheduledFrequency
{
    Daily,
    Weekly,
    Monthly
}

internal enum ScheduledPeriod
{
    CurrentMonth,
    PreviousMonth
}

/// <summary>
/// Members take underlying values 0 through 9 in declaration order, so reordering them changes
/// their numbers.
/// </summary>
internal enum ScheduledOutcome
{
    PendingAuthorization,
    Pending,
    Running,
    WaitingSat,
    Review,
    Paused,
    Finished,
    Idle,
    Conflict,
    Disabled
}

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
