/*
 * Immutable record of one package attempt, with identifiers, result code, failure text and timing.
 */
namespace ControlCfdiFiscal.Services;

internal sealed record PackageAttemptOutcome(int Version, string CriteriaHash, string RequestId, string Rfc, string PackageId, string Code, string Failure, DateTimeOffset StartedUtc, DateTimeOffset CompletedUtc);
