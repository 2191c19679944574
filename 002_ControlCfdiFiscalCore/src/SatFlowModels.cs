/*
 * Sealed records for a prepared SAT download plan, holding Rfc, period, access mode, a notice and
 * the planned requests, each with its own from/through range.
 */
namespace ControlCfdiFiscal.Core;

public sealed record PlannedSatRequest(Guid LocalId, string Direction, string State, string? SatRequestId, string From, string Through);

public sealed record SatDownloadPlan(
    int FormatVersion,
    Guid LocalPlanId,
    string Rfc,
    string Period,
    string AccessMode,
    DateTimeOffset PreparedUtc,
    IReadOnlyList<PlannedSatRequest> Requests,
    string Notice
);
