/*
 * Sets up a submission session whose per-attempt callback builds every signing and network object
 * fresh and disposes it when that attempt ends. The callback creates a credential, reads the
 * requester RFC from the unsigned request body, and signs an authentication envelope stamped with
 * the current UTC time. It then authenticates and submits only if a token came back. State,
 * ConfirmConsent and SubmitAsync pass straight through to the session, so any rule about call
 * order is the session's own.
 */
using System.Security.Cryptography.X509Certificates;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Crea y no persiste material de firma antes de cada intento de conversación SAT.
/// </summary>
internal sealed class SupervisedSubmissionCoordinator : IDisposable
{
    private readonly ExperimentalSubmissionSession session;

    internal SupervisedSubmissionCoordinator(
        PlanSubmissionWorkspace workspace,
        Func<LocalRsaCredential> credentialFactory,
        Func<SatAuthenticationClient> authenticationFactory,
        Func<ExperimentalSatSubmissionClient> submissionFactory)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(credentialFactory);
        ArgumentNullException.ThrowIfNull(authenticationFactory);
        ArgumentNullException.ThrowIfNull(submissionFactory);

        // The lambda runs once per attempt, so each `using` local is disposed as soon as that
        // attempt returns or throws.
        session = workspace.CreateSession(async (context, cancellation) =>
        {
            cancellation.ThrowIfCancellationRequested();
            using var credential = credentialFactory();
            cancellation.ThrowIfCancellationRequested();
            // `Single()` throws unless the unsigned body's root has exactly one child element.
            var rfc = (string)context.CreateUnsignedBody().Elements().Single().Attribute("RfcSolicitante")!;
            using var envelope = SatAuthenticationEnvelope.Create(credential, rfc, DateTimeOffset.UtcNow);
            using var authenticationClient = authenticationFactory();
            using var authentication = await authenticationClient.AuthenticateAsync(envelope, cancellation)
                .ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // A failure or a missing token gives a result with no submission and a fixed code, and
            // the submission client is never created.
            if (authentication.Failure is not null || authentication.Token is null)
            {
                return new ExperimentalExchangeResult<ExperimentalSubmission>(
                    authentication.StartedUtc, authentication.CompletedUtc, null, "AUTENTICACION_NO_DISPONIBLE");
            }

            using var submissionClient = submissionFactory();
            return await submissionClient.SubmitAsync(context, credential, authentication, cancellation)
                .ConfigureAwait(false);
        });
    }

    internal SubmissionSessionState State => session.State;

    internal void ConfirmConsent() => session.ConfirmConsent();

    internal Task<ExperimentalExchangeResult<ExperimentalSubmission>> SubmitAsync(
        CancellationToken cancellation = default) => session.SubmitAsync(cancellation);

    public void Dispose() => session.Dispose();

    /// <summary>
    /// Leaves out session and credential data so that logging the coordinator reveals none of it.
    /// </summary>
    public override string ToString() =>
        "Coordinador experimental (datos omitidos; autorización SAT no acreditada)";
}
