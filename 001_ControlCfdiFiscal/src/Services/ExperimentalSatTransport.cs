/*
 * ReadAsync runs one bounded SOAP POST. It takes a token from the authentication attempt and
 * copies the signed payload, then sends both. It streams the response into memory up to a caller
 * limit, rechecks the authentication context, and hands the bytes to a caller parser. A 20-second
 * deadline linked to the caller's token bounds the exchange. Caller cancellation is rethrown,
 * while timeouts, HTTP, I/O, format and context errors become a result carrying a failure code
 * built by Fail. A finally block zeroes the payload copy and every response buffer, and disposes
 * any parsed value that was not returned.
 */
using ControlCfdiFiscal.Core;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Xml;

namespace ControlCfdiFiscal.Services;

internal sealed record ExperimentalExchangeResult<T>(
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    T? Value,
    string? Failure) where T : class
{
    /// <summary>
    /// Comes from SatPollingContext.Observe on the response; stays null when no response arrived.
    /// </summary>
    internal DateTimeOffset? RetryNotBeforeUtc { get; init; }
    /// <summary>
    /// Null when the request failed before any response headers were received.
    /// </summary>
    internal int? HttpStatus { get; init; }
    /// <summary>
    /// True once the exchange handed the request to the transport; deferred results and results
    /// that stopped at authentication stay false.
    /// </summary>
    internal bool TransportStarted { get; init; }

    /// <summary>
    /// Fixed text so that formatting a result never prints the parsed value or the failure details.
    /// </summary>
    public override string ToString() => "Intercambio experimental (contenido omitido; no acredita procedencia SAT)";
}

internal sealed class ExperimentalSatExchange : IDisposable
{
    private readonly HttpClient client;

    internal ExperimentalSatExchange(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        SatTransportPolicy.Validate(handler);
        // An infinite client timeout leaves the 20-second linked deadline in ReadAsync as the only
        // time limit.
        client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    internal async Task<ExperimentalExchangeResult<T>> ReadAsync<T>(
        ExperimentalVerificationSignature signed,
        SatAuthenticationAttempt authentication,
        int limit,
        Func<byte[], DateTimeOffset, DateTimeOffset, T> parse,
        CancellationToken cancellation)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(signed);
        ArgumentNullException.ThrowIfNull(authentication);
        ArgumentNullException.ThrowIfNull(parse);
        // The limit must be between 1 byte and 16 MiB (16,777,216 bytes). For example, the
        // submission client's 65536 passes.
        if (limit is <= 0 or > 16 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(limit));
        cancellation.ThrowIfCancellationRequested();
        using var diagnostic = SatDiagnosticTrace.Current?.Begin(SatDiagnosticTrace.Phase(signed.SoapAction));
        // This call and the payload copy run before the try, so anything they throw reaches the
        // caller directly instead of becoming a failure result.
        authentication.GetTokenForPreparation(signed, DateTimeOffset.UtcNow);
        var payload = signed.CopyForPreparation(DateTimeOffset.UtcNow);
        var started = DateTimeOffset.UtcNow;
        DateTimeOffset? retryNotBefore = null;
        int? httpStatus = null;
        using var parameterDiagnostic = SatParameterDiagnostics.Begin(SatDiagnosticTrace.Current?.JobId);
        var parameterCompleted = false;
        // The linked token fires on either caller cancellation or the 20-second deadline; the
        // catch filter on cancellation tells the two apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        var chunk = new byte[8192];
        using var buffer = new MemoryStream();
        byte[]? responseBytes = null;
        T? parsed = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, signed.Endpoint);
            request.Headers.Add("SOAPAction", "\"" + signed.SoapAction + "\"");
            request.Headers.Add("Authorization", "WRAP access_token=\"" + authentication.GetTokenForPreparation(signed, DateTimeOffset.UtcNow) + "\"");
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
            deadline.Token.ThrowIfCancellationRequested();
            diagnostic?.MarkSend(payload);
            parameterDiagnostic?.Send(payload);
            // ResponseHeadersRead returns once headers arrive, so the body is read chunk by chunk
            // under the size limit instead of being buffered whole.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            diagnostic?.Http((int)response.StatusCode);
            httpStatus = (int)response.StatusCode;
            // The retry hint and status are captured before any status check, so every later
            // failure result carries them.
            retryNotBefore = SatPollingContext.Observe(response, DateTimeOffset.UtcNow);
            deadline.Token.ThrowIfCancellationRequested();
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return Fail<T>("AUTENTICACION_RECHAZADA", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus);
            // Only 429 and 503 get their own codes, "HTTP_429" and "HTTP_503"; any other
            // non-success status, such as 500, becomes "HTTP_NO_EXITOSO".
            if (!response.IsSuccessStatusCode) return Fail<T>(!httpStatus.HasValue || httpStatus.Value is not (429 or 503) ? "HTTP_NO_EXITOSO" : "HTTP_" + httpStatus, started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus);
            // A declared Content-Length over the limit fails before reading. A missing length
            // compares as false, which leaves the streaming check to enforce the limit.
            if (response.Content.Headers.ContentLength > limit)
                return Fail<T>("RESPUESTA_EXCESIVA", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus);
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            for (int read; (read = await input.ReadAsync(chunk, deadline.Token).ConfigureAwait(false)) > 0;)
            {
                deadline.Token.ThrowIfCancellationRequested();
                // With limit 65536, a buffer holding 61440 bytes plus a read of 8192 gives 69632,
                // which fails; a total exactly equal to the limit is accepted.
                if (buffer.Length + read > limit)
                    return Fail<T>("RESPUESTA_EXCESIVA", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus);
                buffer.Write(chunk, 0, read);
            }
            deadline.Token.ThrowIfCancellationRequested();
            // The authentication context is checked both before and after parsing. If it throws
            // ObjectDisposedException or InvalidOperationException, the catches map that to
            // "CONTEXTO_CERRADO" or "CONTEXTO_NO_VIGENTE".
            authentication.EnsureResponseContext(signed, DateTimeOffset.UtcNow);
            responseBytes = buffer.ToArray();
            var completed = DateTimeOffset.UtcNow;
            // The parser must copy whatever it keeps, because this byte array is zeroed in finally
            // even on success.
            parsed = parse(responseBytes, started, completed);
            diagnostic?.Response(responseBytes);
            deadline.Token.ThrowIfCancellationRequested();
            authentication.EnsureResponseContext(signed, DateTimeOffset.UtcNow);
            var result = new ExperimentalExchangeResult<T>(started, completed, parsed, null)
            { RetryNotBeforeUtc = retryNotBefore, HttpStatus = httpStatus, TransportStarted = true };
            diagnostic?.Success();
            parameterCompleted = true;
            // Clearing parsed keeps finally from disposing the value that is being returned.
            parsed = null;
            return result;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { diagnostic?.Failure("CANCELADO"); parameterDiagnostic?.Failure("CANCELADO"); throw; }
        catch (OperationCanceledException) { return Fail<T>("TIEMPO_AGOTADO", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        catch (HttpRequestException) { return Fail<T>("ERROR_RED", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        catch (IOException) { return Fail<T>("ERROR_LECTURA", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        catch (FormatException) { return Fail<T>("RESPUESTA_INVALIDA", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        catch (XmlException) { return Fail<T>("RESPUESTA_INVALIDA", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        catch (ObjectDisposedException) { return Fail<T>("CONTEXTO_CERRADO", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        catch (InvalidOperationException) { return Fail<T>("CONTEXTO_NO_VIGENTE", started, diagnostic, parameterDiagnostic, retryNotBefore, httpStatus); }
        finally
        {
            // Response bytes go to the parameter diagnostic only on success, and before the
            // zeroing below.
            parameterDiagnostic?.End(parameterCompleted ? responseBytes : null, httpStatus, parameterCompleted);
            (parsed as IDisposable)?.Dispose();
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(chunk);
            if (responseBytes is not null) CryptographicOperations.ZeroMemory(responseBytes);
            // GetBuffer exposes the stream's whole backing array, including capacity past the
            // written length, so all of it is cleared.
            CryptographicOperations.ZeroMemory(buffer.GetBuffer());
        }
    }

    /// <summary>
    /// Reports the code to both diagnostics and returns a result with no value, the current time as
    /// completion, and TransportStarted set.
    /// </summary>
    private static ExperimentalExchangeResult<T> Fail<T>(string code, DateTimeOffset started, SatDiagnosticTrace.Operation? diagnostic, SatParameterDiagnostics.Exchange? parameterDiagnostic, DateTimeOffset? retryNotBefore, int? httpStatus) where T : class
    {
        diagnostic?.Failure(code);
        parameterDiagnostic?.Failure(code);
        return new(started, DateTimeOffset.UtcNow, null, code) { RetryNotBeforeUtc = retryNotBefore, HttpStatus = httpStatus, TransportStarted = true };
    }
    public void Dispose() => client.Dispose();
}
