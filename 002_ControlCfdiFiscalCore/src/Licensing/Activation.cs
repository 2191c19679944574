/*
 * Holds a paid licence's saved clock record, keyed by licence and device code, and pairs a clock
 * check's result with such a record.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core.Licensing;

public sealed record PaidClockState(
    int Version,
    string LicenseId,
    string DeviceCode,
    DateTimeOffset LastObservedUtc);

public sealed record PaidClockDecision(PaidClockResult Result, PaidClockState State);
