/*
 * Immutable trial record: a version, activation and last-observed UTC times, and a list of
 * taxpayer RFC strings.
 */
using System.Collections.Immutable;

namespace ControlCfdiFiscal.Core.Licensing;

public sealed record TrialState(
    int Version,
    DateTimeOffset ActivatedUtc,
    DateTimeOffset LastObservedUtc,
    ImmutableArray<string> UsedTaxpayerRfcs);
