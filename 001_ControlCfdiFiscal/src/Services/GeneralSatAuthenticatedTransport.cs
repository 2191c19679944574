/*
 * Wraps one RFC's local e.firma and its SAT authentication in a single reusable session, and sends
 * submissions, verifications and package downloads through it. The constructor signs a first
 * envelope to bind the session and gives it a refresh delegate that signs and authenticates anew
 * when the session needs it. Each send checks the job's requester RFC against this credential and
 * returns a deferred result while polling is paused. Otherwise it runs inside
 * session.ExecuteAsync, where the caller's reserve or beforeSend action runs just before the
 * request goes out.
 */
using ControlCfdiFiscal.Core;
using System.Threading;

namespace ControlCfdiFiscal.Services;

internal sealed class GeneralSatAuthenticatedTransport : IAsyncDisposable
{
    private readonly string rfc;
    private readonly LocalRsaCredential credential;
    private readonly ExperimentalSatSubmissionClient submissions;
    private readonly ExperimentalSatVerificationClient verification;
    private readonly ExperimentalSatPackageClient packages;
    private readonly SatAuthenticatedSession session;
    internal GeneralSatAuthenticatedTransport(string rfc, LocalRsaCredential credential, SatAuthenticationClient authentication, ExperimentalSatSubmissionClient submissions, ExperimentalSatVerificationClient verification, ExperimentalSatPackageClient packages, TimeSpan reuseWindow, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(credential); ArgumentNullException.ThrowIfNull(authentication); ArgumentNullException.ThrowIfNull(submissions); ArgumentNullException.ThrowIfNull(verification); ArgumentNullException.ThrowIfNull(packages);
        // The first envelope only supplies the binding the session captures, and the using
        // declaration disposes it when the constructor returns. Every later authentication signs
        // its own envelope with the clock's current time.
        var utc = clock ?? TimeProvider.System; using var firstEnvelope=SatAuthenticationEnvelope.Create(credential,rfc,utc.GetUtcNow()); this.rfc = rfc; this.credential = credential; this.submissions=submissions; this.verification=verification; this.packages=packages; session = new SatAuthenticatedSession(firstEnvelope.CaptureBinding(), async cancellation =>
        {
            var envelope = SatAuthenticationEnvelope.Create(credential, rfc, utc.GetUtcNow());
            try
            {
                var attempt = await authentication.AuthenticateAsync(envelope, cancellation).ConfigureAwait(false);
                // If CanRefreshBeforeSend rejects the failure, the attempt is returned as is.
                // Otherwise it is disposed and one retry is made with a freshly timestamped
                // envelope, and a second failure goes back to the session without another retry.
                if (!SatAuthenticationWindow.CanRefreshBeforeSend(attempt.Failure))
                    return attempt;
                attempt.Dispose();
                cancellation.ThrowIfCancellationRequested();
                using var fresh = SatAuthenticationEnvelope.Create(credential, rfc, utc.GetUtcNow());
                return await authentication.AuthenticateAsync(fresh, cancellation).ConfigureAwait(false);
            }
            finally { envelope.Dispose(); }
        }, reuseWindow, utc);
    }
    /// <summary>
    /// Ordinal comparison, so an RFC that differs only in letter case is rejected before anything
    /// is sent.
    /// </summary>
    private void EnsureRfc(string? requesterRfc) { if (!string.Equals(rfc,requesterRfc,StringComparison.Ordinal)) throw new InvalidOperationException("El trabajo no corresponde a la credencial de esta sesión."); }
    internal Task<ExperimentalExchangeResult<ExperimentalSubmission>> SubmitAsync(SatMassDownloadRequest context, CancellationToken cancellation=default) => SubmitPreparedAsync(context, () => { }, cancellation);
    internal Task<ExperimentalExchangeResult<ExperimentalSubmission>> SubmitPreparedAsync(SatMassDownloadRequest context, Action reserve, CancellationToken cancellation=default)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(reserve); EnsureRfc(context.RequesterRfc);
        // Pause is checked here and again inside the callback, because polling can be paused while
        // the session is still authenticating; either way a deferred result is returned and
        // nothing is sent.
        if (SatPollingContext.Paused) return Task.FromResult(SatPollingContext.Deferred<ExperimentalSubmission>());
        return session.ExecuteAsync((authentication, token) => {
            if (SatPollingContext.Paused) return Task.FromResult(SatPollingContext.Deferred<ExperimentalSubmission>());
            // reserve runs between two cancellation checks: it is skipped when cancellation came
            // first, and a cancellation raised during reserve still stops the send.
            token.ThrowIfCancellationRequested(); reserve(); token.ThrowIfCancellationRequested();
            return submissions.SubmitAsync(context,credential,authentication,token); }, cancellation,
            static result => result.Receipt.Code == "5000" && result.Verification is not null);
    }
    internal async Task<SatVerificationAttempt> VerifyAsync(SatVerificationRequest context, CancellationToken cancellation=default) => await VerifyPreparedAsync(context,()=>{},cancellation).ConfigureAwait(false);
    internal async Task<SatVerificationAttempt> VerifyPreparedAsync(SatVerificationRequest context, Action beforeSend, CancellationToken cancellation=default)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(beforeSend); EnsureRfc(context.CreateHistory().RequesterRfc);
        // While paused, the deferred failure is bound to this request's attempt with no response,
        // so the caller always receives a SatVerificationAttempt.
        if (SatPollingContext.Paused) { var deferred = SatPollingContext.Deferred<SatVerificationAttempt>(); return context.BindAttempt(deferred.StartedUtc, deferred.CompletedUtc, null, deferred.Failure); }
        // The attempt is wrapped with its own timestamps and failure in the exchange-result shape
        // the session works with; the predicate needs both the response code and its request code
        // to be "5000".
        var result = await session.ExecuteAsync(async (authentication,token)=> { if (SatPollingContext.Paused) return SatPollingContext.Deferred<SatVerificationAttempt>(); token.ThrowIfCancellationRequested(); beforeSend(); token.ThrowIfCancellationRequested(); var attempt=await verification.VerifyAsync(context,credential,authentication,token).ConfigureAwait(false); return new ExperimentalExchangeResult<SatVerificationAttempt>(attempt.StartedUtc,attempt.CompletedUtc,attempt,attempt.Failure); }, cancellation,
            static attempt=>attempt.Response?.Code=="5000" && attempt.Response.RequestCode=="5000").ConfigureAwait(false);
        // When the session yields no value, as in the paused branch inside the callback, the
        // attempt is built from the result's times and failure, with AUTENTICACION_NO_DISPONIBLE
        // when no failure text is given.
        return result.Value?? context.BindAttempt(result.StartedUtc,result.CompletedUtc,null,result.Failure??"AUTENTICACION_NO_DISPONIBLE");
    }
    internal Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>> DownloadAsync(SatPackageDownloadContext context, SatVerificationHistory history, CancellationToken cancellation=default) => DownloadPreparedAsync(context,history,()=>{},cancellation);
    internal Task<ExperimentalExchangeResult<SatPackageDownloadAttempt>> DownloadPreparedAsync(SatPackageDownloadContext context, SatVerificationHistory history, Action reserve, CancellationToken cancellation=default)
    {
        // EnsureCurrent runs here and again inside the callback after any authentication wait, so
        // the history is still current when reserve runs; the session's predicate is whether a
        // package came back.
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(history); ArgumentNullException.ThrowIfNull(reserve); context.EnsureCurrent(history); EnsureRfc(context.RequesterRfc);
        if (SatPollingContext.Paused) return Task.FromResult(SatPollingContext.Deferred<SatPackageDownloadAttempt>());
        return session.ExecuteAsync((authentication, token) => {
            if (SatPollingContext.Paused) return Task.FromResult(SatPollingContext.Deferred<SatPackageDownloadAttempt>());
            token.ThrowIfCancellationRequested(); context.EnsureCurrent(history); reserve(); token.ThrowIfCancellationRequested();
            return packages.DownloadAsync(context,history,credential,authentication,token); }, cancellation, static attempt => attempt.HasPackage);
    }
    public ValueTask DisposeAsync() => session.DisposeAsync();
    public override string ToString() => "Transporte SAT con sesión local (credenciales e identificadores omitidos)";
}
