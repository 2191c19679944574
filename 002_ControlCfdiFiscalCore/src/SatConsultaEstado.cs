/*
 * Holds the result of a SAT document-status query and an authentication token for that service.
 * SatAssessment stores the parsed outcome and states next to their raw response strings and the
 * attempt and response times. SatAuthenticationToken keeps its string private. Once disposed, it
 * no longer counts as valid and no longer hands the string out.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Immutable snapshot. Each parsed enum sits beside its raw string so the exact response text is
/// kept.
/// </summary>
public sealed record SatAssessment
{
    public SatQueryOutcome QueryOutcome { get; init; }
    public SatDocumentState DocumentState { get; init; }
    public SatCancelability Cancelability { get; init; }
    public SatCancellationProcess CancellationProcess { get; init; }
    public DateTimeOffset? AttemptedUtc { get; init; }
    public DateTimeOffset? RespondedUtc { get; init; }
    public string? ResponseCode { get; init; }
    public string? RawDocumentState { get; init; }
    public string? RawCancelability { get; init; }
    public string? RawCancellationProcess { get; init; }
}
public sealed class SatAuthenticationToken : IDisposable
{
    private string? value;
    [JsonIgnore]
    public DateTimeOffset? CreatedUtc { get; }
    [JsonIgnore]
    public DateTimeOffset? ExpiresUtc { get; }
    internal SatAuthenticationToken(string? value, DateTimeOffset? created = null, DateTimeOffset? expires = null)
    { this.value = value; CreatedUtc = created; ExpiresUtc = expires; }
    /// <summary>
    /// The window is half-open: it includes CreatedUtc and excludes ExpiresUtc, and a missing bound
    /// is treated as open. A disposed token is always outside it.
    /// </summary>
    public bool IsWithinReportedWindow(DateTimeOffset now) =>
        value is not null && (CreatedUtc is null || now >= CreatedUtc) && (ExpiresUtc is null || now < ExpiresUtc);
    /// <summary>
    /// Throws after Dispose, and also when the token was built with a null value.
    /// </summary>
    public string GetTokenForTransport() => value ?? throw new ObjectDisposedException(nameof(SatAuthenticationToken));
    public void Dispose() => value = null;
    public override string ToString() => "Token SAT (contenido omitido)";
}
