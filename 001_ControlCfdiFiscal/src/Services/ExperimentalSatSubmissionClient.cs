/*
 * Two clients share one pattern: each signs its request with the local credential and the current
 * UTC time, sends it through its own ExperimentalSatExchange under the given authentication
 * attempt, and turns the response bytes into a typed result. The submission client reads a mass
 * download receipt and, when the receipt code is "5000", also builds a verification request from
 * the same bytes. The package client hands the response to the download context. Each client owns
 * its exchange and disposes it, and the signed request is disposed only after the awaited exchange
 * finishes.
 */
using ControlCfdiFiscal.Core;
using System.Net.Http;

namespace ControlCfdiFiscal.Services;

internal sealed record ExperimentalSubmission(SatMassDownloadReceipt Receipt, SatVerificationRequest? Verification)
{
    /// <summary>
    /// Returns fixed text instead of the record's generated member listing, so formatting a
    /// submission never prints receipt or verification values.
    /// </summary>
    public override string ToString() => "Acuse experimental (identificadores omitidos; no acredita procedencia SAT)";
}

internal sealed class ExperimentalSatSubmissionClient : IDisposable
{
    private readonly ExperimentalSatExchange exchange;
    internal ExperimentalSatSubmissionClient(HttpMessageHandler handler) => exchange = new(handler);
    internal async Task<ExperimentalExchangeResult<ExperimentalSubmission>> SubmitAsync(
        SatMassDownloadRequest context, LocalRsaCredential credential, SatAuthenticationAttempt authentication,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(authentication);
        cancellation.ThrowIfCancellationRequested();
        using var signed = ExperimentalVerificationSignature.CreateMassRequest(context, credential, DateTimeOffset.UtcNow);
        // Submission responses are capped at 65536 bytes; this parser ignores the start and
        // completion timestamps that ReadAsync passes.
        return await exchange.ReadAsync(signed, authentication, 65536, (bytes, _, _) =>
        {
            var receipt = SatMassDownloadReceiptReader.Read(bytes, context.Operation);
            SatVerificationRequest? verification = null;
            // Only a "5000" receipt yields a verification request; any other code returns the
            // receipt with a null verification.
            if (receipt.Code == "5000")
            {
                // Argument and invalid-operation errors are rethrown as FormatException, which
                // ReadAsync turns into a "RESPUESTA_INVALIDA" failure result instead of an
                // exception.
                try { verification = context.CreateVerificationFromReceipt(bytes); }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                { throw new FormatException("Acuse exitoso sin identidad utilizable."); }
            }
            return new ExperimentalSubmission(receipt, verification);
        }, cancellation).ConfigureAwait(false);
    }
    public void Dispose() => exchange.Dispose();
}

internal sealed class ExperimentalSatPackageClient : IDisposable
{
    private readonly ExperimentalSatExchange exchange;
    internal ExperimentalSatPackageClient(HttpMessageHandler handler) => exchange = new(handler);
    internal async Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>> DownloadAsync(
        SatPackageDownloadContext context, SatVerificationHistory history, LocalRsaCredential credential,
        SatAuthenticationAttempt authentication, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(authentication);
        cancellation.ThrowIfCancellationRequested();
        using var signed = ExperimentalVerificationSignature.CreatePackage(context, history, credential, DateTimeOffset.UtcNow);
        // The package parser receives the exchange's start and completion times, so the context
        // can read the response against that time window.
        return await exchange.ReadAsync(signed, authentication, SatPackageResponseReader.MaxResponseBytes, (bytes, start, end)
            => context.ReadResponse(bytes, start, end), cancellation).ConfigureAwait(false);
    }
    public void Dispose() => exchange.Dispose();
}
