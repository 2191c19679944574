/*
 * Authenticates against the SAT and governs how long the result may be used.
 * SatAuthenticationClient sends the envelope once under a 20-second deadline, reads at most 64 KiB
 * of response, and checks the token's window. It returns a SatAuthenticationAttempt carrying
 * either the token or a failure code. The attempt hands the token out only to a signature bound to
 * the same credential, and only while its window holds. SatAuthenticatedSession runs operations
 * one at a time behind a semaphore and keeps the current attempt between them. It drops that
 * attempt when it outlives the reuse window, can no longer send, or yields a result the caller
 * does not accept.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Xml;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Posts the signed Autentica envelope and reads the token; failures come back as codes on the
/// attempt instead of exceptions, and only caller cancellation throws.
/// </summary>
internal sealed class SatAuthenticationClient : IDisposable
{
    /// <summary>
    /// Upper bound in bytes (64 KiB) for the response body. It is checked against the declared
    /// Content-Length and again while the body streams in.
    /// </summary>
    private const int Limit = 65536;
    private readonly HttpClient client;

    /// <summary>
    /// Disposing this client also disposes the handler, since HttpClient(handler) takes ownership
    /// of it by default.
    /// </summary>
    internal SatAuthenticationClient(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        SatTransportPolicy.Validate(handler);
        // Same rule as the other SAT exchanges: a 20-second linked deadline governs each call.
        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    internal async Task<SatAuthenticationAttempt> AuthenticateAsync(SatAuthenticationEnvelope envelope, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        cancellation.ThrowIfCancellationRequested();
        // The binding is captured before any check, so every attempt carries the credential the
        // session compares against, even one refused locally.
        var binding = envelope.CaptureBinding();
        // started becomes StartedUtc of every attempt this call returns and is the reference time
        // given to the token window check.
        var started = DateTimeOffset.UtcNow;
        // An envelope outside its own five-minute window is never sent.
        if (!envelope.IsWithinSendWindow(started)) return new(binding, null, null, started, started, "MENSAJE_FUERA_DE_VIGENCIA");
        using var diagnostic = SatDiagnosticTrace.Current?.Begin("AUTH");
        // The payload, the read chunk and the response buffer are all zeroed in the finally block,
        // on success, early return or exception alike.
        var payload = envelope.CopyForTransport();
        var chunk = new byte[8192];
        using var buffer = new MemoryStream();
        byte[]? responseBytes = null;
        // The linked source fires on caller cancellation or after 20 seconds. The catches tell
        // these apart by checking the caller's own token: a caller stop is rethrown, and a
        // deadline hit becomes TIEMPO_AGOTADO.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SatAuthenticationEnvelope.Endpoint);
            request.Headers.Add("SOAPAction", "\"" + SatAuthenticationEnvelope.SoapAction + "\"");
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            diagnostic?.MarkSend(payload);
            // ResponseHeadersRead returns once headers arrive, so the body is streamed and
            // size-checked here instead of being buffered whole by HttpClient.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            diagnostic?.Http((int)response.StatusCode);
            // Every response, including 401/403 and other failures, is passed to the polling
            // context before its status is judged.
            SatPollingContext.Observe(response, DateTimeOffset.UtcNow);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return Fail(binding, started, "AUTENTICACION_RECHAZADA", diagnostic);
            if (!response.IsSuccessStatusCode)
                return Fail(binding, started, (int)response.StatusCode is 429 or 503 ? "HTTP_" + (int)response.StatusCode : "HTTP_NO_EXITOSO", diagnostic);
            // A missing Content-Length is null, so the comparison is false and the read loop alone
            // enforces the limit.
            if (response.Content.Headers.ContentLength > Limit) return Fail(binding, started, "RESPUESTA_EXCESIVA", diagnostic);
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            for (int read; (read = await input.ReadAsync(chunk, deadline.Token).ConfigureAwait(false)) > 0;)
            {
                // Checked before writing. For example, with 61440 bytes buffered, a read of 8192
                // would reach 69632, which exceeds 65536, so the call fails and nothing more is
                // kept.
                if (buffer.Length + read > Limit) return Fail(binding, started, "RESPUESTA_EXCESIVA", diagnostic);
                buffer.Write(chunk, 0, read);
            }
            responseBytes = buffer.ToArray();
            var received = DateTimeOffset.UtcNow;
            var token = SatAuthenticationResponseReader.Read(responseBytes);
            // The token must still fit the envelope's window when it arrives, and its own window
            // must leave room to use it.
            SatAuthenticationWindow? window = null;
            // A lapsed envelope window on arrival skips the token window entirely. Otherwise Read
            // returns null on success and fills window, or returns the failure code.
            var failure = envelope.IsWithinSendWindow(received) ? SatAuthenticationWindow.Read(token, started, received, out window) : "AUTENTICACION_FUERA_DE_VIGENCIA";
            // The attempt returned by Fail holds no token, so a rejected token is disposed here.
            if (failure is not null) { token.Dispose(); return Fail(binding, started, failure, diagnostic); }
            diagnostic?.Success();
            return new(binding, token, window, started, received, null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { diagnostic?.Failure("CANCELADO"); throw; }
        catch (OperationCanceledException) { return Fail(binding, started, "TIEMPO_AGOTADO", diagnostic); }
        catch (HttpRequestException) { return Fail(binding, started, "ERROR_RED", diagnostic); }
        catch (IOException) { return Fail(binding, started, "ERROR_LECTURA", diagnostic); }
        catch (Exception exception) when (exception is FormatException or XmlException or InvalidDataException)
        { return Fail(binding, started, "RESPUESTA_INVALIDA", diagnostic); }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(chunk);
            if (responseBytes is not null) CryptographicOperations.ZeroMemory(responseBytes);
            // GetBuffer exposes the whole underlying array, including capacity beyond Length, so
            // all of it is cleared.
            CryptographicOperations.ZeroMemory(buffer.GetBuffer());
        }
    }

    /// <summary>
    /// Records the code on the trace, if any, and builds an attempt with no token or window.
    /// CompletedUtc is the moment of failure.
    /// </summary>
    private static SatAuthenticationAttempt Fail(SatCredentialBinding binding, DateTimeOffset started, string code, SatDiagnosticTrace.Operation? diagnostic)
    {
        diagnostic?.Failure(code);
        return new(binding, null, null, started, DateTimeOffset.UtcNow, code);
    }

    public void Dispose() => client.Dispose();
    public override string ToString() => "Cliente de autenticación SAT (contenido omitido)";
}

/// <summary>
/// One authentication result bound to the credential that signed it; the token is handed out only
/// for requests signed by that same credential and inside the token's local window.
/// </summary>
internal sealed class SatAuthenticationAttempt : IDisposable
{
    private readonly SatAuthenticationWindow? window;
    private bool disposed;
    internal SatAuthenticationAttempt(SatCredentialBinding binding, SatAuthenticationToken? token, SatAuthenticationWindow? window, DateTimeOffset startedUtc, DateTimeOffset completedUtc, string? failure)
    { Binding = binding; Token = token; this.window = window; StartedUtc = startedUtc; CompletedUtc = completedUtc; Failure = failure; }
    internal SatCredentialBinding Binding { get; }
    internal SatAuthenticationToken? Token { get; }
    internal string? Failure { get; }
    internal DateTimeOffset StartedUtc { get; }
    internal DateTimeOffset CompletedUtc { get; }

    /// <summary>
    /// True while a request can still be sent with this token (more than five seconds left).
    /// </summary>
    internal bool CanSend(DateTimeOffset now) => !disposed && Failure is null && Token is not null && window is not null && window.Contains(now, preparing: false);

    /// <summary>
    /// EnsureResponseContext throws whenever Token is null, so the null-forgiving access after it
    /// cannot see null.
    /// </summary>
    internal string GetTokenForPreparation(ExperimentalVerificationSignature signed, DateTimeOffset now)
    {
        EnsureResponseContext(signed, now);
        return Token!.GetTokenForTransport();
    }

    /// <summary>
    /// Throws ObjectDisposedException once disposed and InvalidOperationException when the
    /// authentication failed, belongs to another credential or its window has lapsed.
    /// </summary>
    internal void EnsureResponseContext(ExperimentalVerificationSignature signed, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(signed);
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Failure is not null || Token is null || window is null) throw new InvalidOperationException("Autenticación SAT no disponible.");
        // The credential check comes before the time check, so a signature from another credential
        // is refused whatever the time.
        signed.EnsureBinding(Binding);
        // Preparation uses the preparing form of the window test, while CanSend uses the sending
        // form.
        if (!window.Contains(now, preparing: true)) throw new InvalidOperationException("La autenticación SAT ya no está vigente.");
    }

    /// <summary>
    /// The flag is set first, so any later EnsureResponseContext throws ObjectDisposedException,
    /// and CanSend turns false.
    /// </summary>
    public void Dispose() { disposed = true; Token?.Dispose(); }
    public override string ToString() => "Autenticación SAT (token omitido)";
}

/// <summary>
/// Serializes the operations of one RFC and reuses a token only after it has been accepted and
/// while it is younger than the reuse window; any other outcome authenticates again next time.
/// </summary>
internal sealed class SatAuthenticatedSession(SatCredentialBinding binding, Func<CancellationToken, Task<SatAuthenticationAttempt>> authenticate, TimeSpan reuseWindow, TimeProvider clock) : IAsyncDisposable
{
    /// <summary>
    /// A single slot, so one operation runs at a time. DisposeAsync takes the same gate and
    /// therefore waits for a running operation to finish.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// The attempt reused across operations. The session owns it, and only Drop disposes and clears
    /// it.
    /// </summary>
    private SatAuthenticationAttempt? current;
    private bool disposed;

    internal async Task<ExperimentalExchangeResult<T>> ExecuteAsync<T>(Func<SatAuthenticationAttempt, CancellationToken, Task<ExperimentalExchangeResult<T>>> operation, CancellationToken cancellation, Func<T, bool> accepted) where T : class
    {
        ArgumentNullException.ThrowIfNull(operation); ArgumentNullException.ThrowIfNull(accepted);
        await gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var now = clock.GetUtcNow();
            // For example, with a four-minute reuse window and the last authentication completing
            // four minutes ago, the attempt is dropped and a fresh one is requested below.
            if (current is not null && (now - current.CompletedUtc >= reuseWindow || !current.CanSend(now))) Drop();
            if (current is null)
            {
                var attempt = await authenticate(cancellation).ConfigureAwait(false);
                // A mismatch is thrown, not returned as a code, and the foreign attempt is
                // disposed first.
                if (!attempt.Binding.Matches(binding)) { attempt.Dispose(); throw new InvalidOperationException("La autenticación corresponde a otra credencial."); }
                if (attempt.Failure is not null || attempt.Token is null)
                {
                    // A failure without a code, or a success without a token, is reported as
                    // AUTENTICACION_NO_DISPONIBLE. In either case nothing is kept in current.
                    var failed = new ExperimentalExchangeResult<T>(attempt.StartedUtc, attempt.CompletedUtc, null, attempt.Failure ?? "AUTENTICACION_NO_DISPONIBLE");
                    attempt.Dispose();
                    return failed;
                }
                current = attempt;
            }
            var kept = false;
            try
            {
                var result = await operation(current, cancellation).ConfigureAwait(false);
                // The attempt survives only when the operation returned a value that accepted
                // approves. A null value, a rejection or an exception drops it in the finally
                // block, so the next call authenticates again.
                kept = result.Value is { } value && accepted(value);
                return result;
            }
            finally { if (!kept) Drop(); }
        }
        finally { gate.Release(); }
    }

    private void Drop() { current?.Dispose(); current = null; }

    public async ValueTask DisposeAsync()
    {
        // This waits without a cancellation token, since disposal must not skip dropping the
        // current attempt.
        await gate.WaitAsync().ConfigureAwait(false);
        try { disposed = true; Drop(); }
        finally { gate.Release(); }
    }
    public override string ToString() => "Sesión SAT (token omitido)";
}
