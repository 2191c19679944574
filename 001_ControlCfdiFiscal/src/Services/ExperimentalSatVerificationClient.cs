/*
 * VerifyAsync signs a verification request and sends it through its own exchange, capped at
 * SatDownloadVerificationReader.MaxBytes and parsed by that reader. It then binds the outcome to
 * the originating request. Caller cancellation still surfaces as an exception, while other
 * exchange failures arrive as a failure code inside the returned attempt. The client owns its
 * exchange and disposes it.
 */
using ControlCfdiFiscal.Core;
using System.Net.Http;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Async-only bounded SAT verification transport.
/// </summary>
internal sealed class ExperimentalSatVerificationClient : IDisposable
{
    private readonly ExperimentalSatExchange exchange;

    internal ExperimentalSatVerificationClient(HttpMessageHandler handler) => exchange = new(handler);

    internal async Task<SatVerificationAttempt> VerifyAsync(
        SatVerificationRequest context,
        LocalRsaCredential credential,
        SatAuthenticationAttempt authentication,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(authentication);
        cancellation.ThrowIfCancellationRequested();
        using var signed = ExperimentalVerificationSignature.Create(context, credential, DateTimeOffset.UtcNow);
        var exchangeResult = await exchange.ReadAsync(signed, authentication, SatDownloadVerificationReader.MaxBytes, (bytes, _, _)
            => SatDownloadVerificationReader.Read(bytes), cancellation).ConfigureAwait(false);
        // BindAttempt receives only the times, value and failure, so the retry hint and HTTP
        // status are added afterwards through a with expression.
        return context.BindAttempt(exchangeResult.StartedUtc, exchangeResult.CompletedUtc, exchangeResult.Value, exchangeResult.Failure) with
        { RetryNotBeforeUtc = exchangeResult.RetryNotBeforeUtc, HttpStatus = exchangeResult.HttpStatus };
    }

    public void Dispose() => exchange.Dispose();
}
