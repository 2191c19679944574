/*
 * Immutable record pairing a SAT verification request with a retry phase string.
 */
namespace ControlCfdiFiscal.Services;

using ControlCfdiFiscal.Core;

internal sealed record AcceptedSatRequestSnapshot(SatVerificationRequest Request, string RetryPhase);
