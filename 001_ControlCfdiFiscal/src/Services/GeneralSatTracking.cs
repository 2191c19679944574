using System;
using System.Collections.Generic;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Checks starts at 0 and the nullable members stay null until set. As a record, equality compares
/// PackageIds by list reference, not by contents.
/// </summary>
internal sealed record GeneralSatTrackingProgress(
    string CriteriaHash,
    SatDownloadDirection Direction,
    SatDownloadContent Content,
    GeneralSatTrackingState State,
    int Checks = 0,
    DateTimeOffset? NextCheckUtc = null,
    int? CfdiCount = null,
    IReadOnlyList<string>? PackageIds = null)
{
    internal DateTimeOffset? LastCheckUtc { get; init; }

    internal string? RequestCode { get; init; }

    internal string? Code { get; init; }

    internal int? RawState { get; init; }

    /// <summary>
    /// Fixed text replaces the default record ToString, which would print CriteriaHash,
    /// RequestCode, Code and PackageIds when logged or interpolated.
    /// </summary>
    public override string ToString() =>
        "Seguimiento local SAT (identificadores omitidos; no acredita descarga)";
}

internal sealed record GeneralSatTrackingCycle(
    IReadOnlyList<GeneralSatTrackingProgress> Progress,
    string? FailureBeforeSend)
{
    /// <summary>
    /// Same masking, so printing a cycle never lists its Progress entries.
    /// </summary>
    public override string ToString() =>
        "Ciclo de seguimiento SAT (identificadores omitidos)";
}
