/*
 * Immutable records of local SAT request state and of a cycle that groups them; both ToString
 * overrides return fixed text, so printing them shows no field values.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record GeneralSatRequestProgress(string CriteriaHash, SatDownloadDirection Direction, SatDownloadContent Content, GeneralSatRequestState State, SatVerificationRequest? Verification = null, string? ResponseCode = null)
{
    /// <summary>
    /// Set only through an object initializer, apart from the positional parameters.
    /// </summary>
    internal DateTimeOffset? LastResponseUtc { get; init; }

    public override string ToString()
        => "Estado local de solicitud SAT (identificadores omitidos)";
}

internal sealed record GeneralSatSubmissionCycle(IReadOnlyList<GeneralSatRequestProgress> Progress, string? FailureBeforeSend)
{
    public override string ToString()
        => "Ciclo de solicitudes SAT (identificadores omitidos)";
}
