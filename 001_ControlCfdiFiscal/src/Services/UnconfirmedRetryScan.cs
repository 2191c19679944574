/*
 * Records pairing an unconfirmed download query with its journal path and hashes, plus a decision
 * reason.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record UnconfirmedRetryCandidate(SatDownloadQuery Query, string JournalPath,
    string JournalHash, string OutcomeHash);
internal sealed record UnconfirmedRetryDecision(UnconfirmedRetryCandidate Candidate, string Reason);
