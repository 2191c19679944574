/*
 * Runs a bundled PHP worker as a child process that signs in to the SAT portal with a CIEC
 * password and downloads CFDI XML, and turns its output into progress text and a checked result.
 * StartInfo builds the launch settings from a component root. DownloadAsync writes one JSON
 * download command to the worker's standard input, then reads one JSON event per line from
 * standard output until the worker closes it, answering each captcha event with another JSON line.
 * Standard error is read in the background and discarded. Any unexpected field, value or range
 * ends the run with the single explained error from Protocol, while Failure turns worker error
 * codes into Spanish user messages.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Callers may pass their own launch-settings factory; without one, every download starts the
/// worker from the default component root.
/// </summary>
internal sealed class CiecHttpClient(Func<ProcessStartInfo>? start = null)
{
    private readonly Func<ProcessStartInfo> start = start ?? (() => StartInfo());

    /// <summary>
    /// The component is expected in a CiecHttp folder next to the running application.
    /// </summary>
    internal static string DefaultComponentRoot => Path.Combine(AppContext.BaseDirectory, "CiecHttp");

    /// <summary>
    /// The root must pass SubmissionStoragePath.Check, and the CA bundle composed from it is used
    /// for both curl and OpenSSL. Standard input uses UTF-8 without a byte order mark, so the first
    /// command line begins directly with the JSON text.
    /// </summary>
    internal static ProcessStartInfo StartInfo(string? componentRoot = null)
    {
        string root = componentRoot ?? DefaultComponentRoot;
        root = SubmissionStoragePath.Check(root);
        string bundle = CiecTlsChain.ComposeBundle(root);
        ProcessStartInfo startInfo = new(Path.Combine(root, "runtime", "php", "php.exe"))
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8
        };
        // Each argument is added separately through ArgumentList, so paths containing spaces stay
        // single arguments. The php.ini and -d overrides must come before worker.php, because PHP
        // treats the first non-option argument as the script.
        foreach (string argument in new[]
        {
            "-c", Path.Combine(root, "runtime", "php.ini"),
            "-d", "extension_dir=" + Path.Combine(root, "runtime", "php", "ext"),
            "-d", "curl.cainfo=" + bundle,
            "-d", "openssl.cafile=" + bundle,
            Path.Combine(root, "worker.php")
        })
            startInfo.ArgumentList.Add(argument);
        // No process is started here; the caller starts it.
        return startInfo;
    }

    /// <summary>
    /// The captcha callback receives the image and returns the typed answer, status receives
    /// user-facing messages, resumeReport continues an earlier report, and created is called as
    /// soon as the worker announces its report and folder. The result is returned only after the
    /// worker exits with code 0 and its paths pass CheckResult.
    /// </summary>
    internal async Task<CiecHttpResult> DownloadAsync(CiecContext context, string password, Func<CiecCaptcha, CancellationToken, Task<string>> captcha,
        Action<string> status, CancellationToken token, string? resumeReport = null, Action<CiecHttpResult>? created = null)
    {
        context = context.Checked();
        // These checks run before any process is launched: the range may span at most 365 days as
        // a TimeSpan, and the password must be 1 to 200 characters.
        if (context.To - context.From > TimeSpan.FromDays(365.0) || password.Length is < 1 or > 200) throw new ArgumentException("Captura contraseña y un periodo de hasta 366 días.");
        // The process object is created before the try block, so the outer finally disposes it
        // even when Start throws.
        Process? process = new() { StartInfo = start() };
        try
        {
            // Start returning false is reported with the install and antivirus hint rather than
            // the protocol message.
            if (!process.Start()) throw new ExplainedIOException("No pudo iniciarse el componente de descarga CIEC. Reinstala 3D Fiscal o revisa que tu antivirus no lo haya bloqueado.");
            using CancellationTokenRegistration stop = token.Register(() =>
            {
                // Cancellation kills the whole process tree. Both exceptions are ignored because
                // the process can exit or be unavailable between the HasExited check and Kill.
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            });
            // Standard error is drained with CancellationToken.None until the pipe closes. Without
            // this, a worker writing heavily to standard error could fill the pipe and stall while
            // this method waits on standard output.
            Task drain = Task.Run(async () =>
            {
                char[] buffer = new char[2048];
                while (await process.StandardError.ReadAsync(buffer, CancellationToken.None) > 0) { }
            });
            CiecHttpResult? result = null;
            string? lastDownloadDiagnostic = null;
            try
            {
                // For a new download, root is the workspace base of the destination. For a resume,
                // it is the report's grandparent directory, which is the parent of the report's
                // folder: for Base\CIEC-HTTP-x\Resultado-HTTP-CIEC.json it is Base. An empty
                // resume value means a fresh download.
                await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
                {
                    command = "download",
                    rfc = context.Rfc,
                    password,
                    from = context.From.ToString("yyyy-MM-dd"),
                    to = context.To.ToString("yyyy-MM-dd"),
                    root = resumeReport is null ? CiecWorkspace.BaseFor(context.Destination) : Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(resumeReport)))!,
                    direction = context.DirectionLabel,
                    resume = resumeReport ?? ""
                }).AsMemory(), token);
                await process.StandardInput.FlushAsync(token);
                // Once the command is flushed, the local variable no longer refers to the
                // password.
                password = "";
                // A run may produce at most 50,000 lines, each up to 3,145,728 characters, and
                // JSON nesting is capped at depth 12. A missing property or malformed JSON
                // surfaces as the System.Text.Json exception, not as Protocol.
                int events = 0, captchas = 0;
                string? line;
                // ReadLineAsync returns null when the worker closes standard output, which ends
                // the loop.
                while ((line = await process.StandardOutput.ReadLineAsync(token)) is not null)
                {
                    token.ThrowIfCancellationRequested();
                    if (++events > 50000 || line.Length > 3145728) throw Protocol();
                    using JsonDocument data = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 12 });
                    JsonElement root = data.RootElement;
                    switch (root.GetProperty("event").GetString())
                    {
                        // The announced folder is validated against the context before the caller
                        // is notified, and it is marked not ready.
                        case "created":
                            CiecHttpResult created_;
                            created_ = new(root.GetProperty("report").GetString()!, root.GetProperty("folder").GetString()!, false);
                            CheckResult(created_, context);
                            created?.Invoke(created_);
                            break;
                        case "interval":
                            // Both interval bounds must match the exact seconds format, or the run
                            // fails as a protocol error.
                            if (!DateTime.TryParseExact(root.GetProperty("from").GetString(), "yyyy-MM-dd'T'HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime intervalFrom)
                                || !DateTime.TryParseExact(root.GetProperty("to").GetString(), "yyyy-MM-dd'T'HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime intervalTo)) throw Protocol();
                            status.Invoke($"Consulta por intervalo: {intervalFrom:dd/MM/yyyy HH:mm:ss} a {intervalTo:HH:mm:ss}; devueltos {Count(root, "count")}.");
                            break;
                        case "progress":
                            JsonElement counts = root.GetProperty("counts");
                            string direction = root.GetProperty("direction").GetString()!;
                            // The direction must be empty, Emitidos or Recibidos, and the day must
                            // be empty or a yyyy-MM-dd date.
                            if (direction is not ("" or "Emitidos" or "Recibidos")) throw Protocol();
                            string day = root.GetProperty("day").GetString()!;
                            if (day != "" && !DateTime.TryParseExact(day, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _)) throw Protocol();
                            // When Found is above 2,000 (for example 2,001), the message adds a
                            // suggestion to use e.firma.
                            status.Invoke($"{direction} {day}: encontrados {Count(counts, "Found")}; XML verificados {Count(counts, "Validated")}; nuevos {Count(counts, "New")}; existentes {Count(counts, "Existing")}; pendientes conocidos {Count(counts, "Pending")}; fallidos {Count(counts, "Failed")}; no disponibles {Count(counts, "Unavailable")}; conflictos {Count(counts, "Conflicts")}. Intervalos sin resolver {Count(counts, "UnresolvedIntervals")}; segundos saturados {Count(counts, "SaturatedSeconds")}. Cobertura SAT sin confirmar.{(Count(counts, "Found") > 2000 ? " Son más de 2,000 XML: para periodos así conviene la descarga con e.firma, que es más estable." : "")}");
                            break;
                        case "status":
                            // An unknown stage shows generic text instead of failing.
                            status.Invoke(root.GetProperty("stage").GetString() switch
                            {
                                "access" => "Esperando tu CAPTCHA para entrar al SAT…",
                                "query" => "Consultando el periodo…",
                                "download" => "Descargando y validando XML…",
                                _ => "Procesando…"
                            });
                            break;
                        case "captcha":
                            string id = root.GetProperty("id").GetString() ?? "";
                            // At most three captchas are allowed per run. Each id must be 32
                            // lowercase hex characters, and the image type must be PNG, JPEG or
                            // GIF.
                            if (++captchas > 3 || !System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-f0-9]{32}$")
                                || root.GetProperty("mime").GetString() is not ("image/png" or "image/jpeg" or "image/gif")) throw Protocol();
                            // Convert.FromBase64String throws FormatException on invalid Base64.
                            // The decoded image must be 1 to 2,097,152 bytes.
                            byte[] image = Convert.FromBase64String(root.GetProperty("image").GetString()!);
                            if (image.Length is < 1 or > 2097152) throw Protocol();
                            string answer = await captcha(new CiecCaptcha(id, image), token);
                            // The answer must be 1 to 12 ASCII letters or digits. It is sent back
                            // together with the same id, so the worker can match it to its prompt.
                            if (!System.Text.RegularExpressions.Regex.IsMatch(answer, "^[a-zA-Z0-9]{1,12}$")) throw Protocol();
                            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { command = "captcha", id, answer }).AsMemory(), token);
                            await process.StandardInput.FlushAsync(token);
                            break;
                        case "download-diagnostic":
                            // The diagnostic is kept so that a later finished event that is not
                            // ready can show it again.
                            lastDownloadDiagnostic = DescribeDownloadDiagnostic(root.GetProperty("diagnostic"));
                            status.Invoke(lastDownloadDiagnostic);
                            break;
                        case "finished":
                            // Only one finished event is accepted. Ready defaults to true when the
                            // property is absent.
                            if (result is not null) throw Protocol();
                            result = new(root.GetProperty("report").GetString()!, root.GetProperty("folder").GetString()!,
                                !root.TryGetProperty("ready", out JsonElement ready) || ready.GetBoolean());
                            if (result.Ready) break;
                            // For a result that is not ready, the last download diagnostic is
                            // preferred; otherwise a string failure code is translated through
                            // Failure.
                            if (lastDownloadDiagnostic != null) status.Invoke(lastDownloadDiagnostic);
                            else if (root.TryGetProperty("failure", out JsonElement finishedFailure) && finishedFailure.ValueKind == JsonValueKind.String) status.Invoke(Failure(finishedFailure.GetString()!));
                            break;
                        case "failed":
                            // A transport code counts only if it is an integer from 1 to 999;
                            // anything else becomes null, so Failure falls back to the code
                            // mapping.
                            int? transport = root.TryGetProperty("transport", out JsonElement value)
                                && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)
                                && number > 0 && number <= 999 ? number : null;
                            throw new ExplainedIOException(Failure(root.GetProperty("code").GetString()!, transport));
                        case "ready":
                            // Ready events are accepted and carry nothing to act on.
                            break;
                        default:
                            throw Protocol();
                    }
                }
                // After the stream ends, the method checks cancellation, waits for exit and
                // finishes draining. A nonzero exit or a missing finished event fails, and the
                // final result is checked against the context again.
                token.ThrowIfCancellationRequested();
                await process.WaitForExitAsync(token);
                await drain;
                if (process.ExitCode != 0 || result is null) throw Protocol();
                CheckResult(result, context);
                return result;
            }
            finally
            {
                // This runs on success, failure and cancellation alike. A worker still running,
                // for example after a protocol error inside the loop, is killed and waited for, so
                // the stderr drain can end before disposal.
                password = "";
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                        await process.WaitForExitAsync(CancellationToken.None);
                    }
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                // The drain completes once the process exits and its error pipe closes.
                await drain;
            }
        }
        finally { process?.Dispose(); }
    }

    /// <summary>
    /// Accepts only integers from 0 to 10,000,000 inclusive; GetInt32 itself throws for values that
    /// are not Int32.
    /// </summary>
    private static int Count(JsonElement row, string property)
    {
        int value = row.GetProperty(property).GetInt32();
        if (value < 0 || value > 10000000) throw Protocol();
        return value;
    }

    /// <summary>
    /// Schema 1 requires exactly Schema, Stage, HTTPStatus, Classification and BodyBytes, and
    /// schema 2 adds four more names. Each property name is removed from the expected set, so an
    /// unknown or repeated name fails, and any name left over means a field is missing. For
    /// example, a schema 1 object that also has LinkContract fails.
    /// </summary>
    internal static string DescribeDownloadDiagnostic(JsonElement d)
    {
        static int? Number(JsonElement element, int min, int max)
        {
            // A JSON null means the value is unavailable; any other value must be an integer
            // within the inclusive range.
            if (element.ValueKind == JsonValueKind.Null) return null;
            int value = element.GetInt32();
            if (value < min || value > max) throw Protocol();
            return value;
        }
        int schema = d.GetProperty("Schema").GetInt32();
        if (schema is not (1 or 2)) throw Protocol();
        HashSet<string> expected = new() { "Schema", "Stage", "HTTPStatus", "Classification", "BodyBytes" };
        if (schema == 2) expected.UnionWith(new[] { "LinkContract", "EndpointPath", "Redirected", "ResponseKind" });
        foreach (JsonProperty property in d.EnumerateObject())
            if (!expected.Remove(property.Name)) throw Protocol();
        if (expected.Count != 0) throw Protocol();
        string stage = d.GetProperty("Stage").GetString()!;
        if (stage is not ("xml-transfer" or "xml-validation" or "xml-store")) throw Protocol();
        // HTTPStatus may be null or 100 to 599. BodyBytes may be null or any non-negative Int32.
        int? statusValue = Number(d.GetProperty("HTTPStatus"), 100, 599);
        int? bodyBytes = Number(d.GetProperty("BodyBytes"), 0, int.MaxValue);
        string reason = d.GetProperty("Classification").GetString() switch
        {
            "empty-body" => "La descarga devolvió una respuesta vacía.",
            "not-xml" => "La descarga devolvió contenido que no es XML CFDI, por ejemplo HTML.",
            "xml-not-cfdi" => "La descarga devolvió XML que no es un CFDI.",
            "cfdi-invalid" => "El CFDI no pasó la validación local de estructura, UUID, RFC o fecha.",
            "cfdi-valid" => stage == "xml-store" ? "El XML no pudo guardarse o conciliarse con el original."
                : stage == "xml-validation" ? "El XML no pasó la validación de recepción; permanece pendiente."
                    : "La biblioteca rechazó un CFDI que pasa la validación XML local. Se conserva pendiente; no se aceptó el archivo.",
            "http-error" => "El portal rechazó la solicitud de descarga.",
            "network-error" => "Falló la conexión al descargar; no se recibió una respuesta HTTP.",
            "oversize-body" => "La respuesta excede el límite local de 10 MB.",
            "unknown-response" => "No pudo clasificarse el contenido de la respuesta de descarga.",
            _ => throw Protocol()
        };
        string extended = "";
        if (schema == 2)
        {
            string linkContract = d.GetProperty("LinkContract").GetString() switch { "canonical" => "canónico", "absolute-anomaly" => "absoluto anómalo", "argument-anomaly" => "argumento anómalo", _ => throw Protocol() };
            string endpoint = d.GetProperty("EndpointPath").GetString() switch { "expected" => "esperada", "other" => "otra", _ => throw Protocol() };
            // Redirected must be a JSON boolean; a string such as "true" fails.
            string redirected = d.GetProperty("Redirected").ValueKind switch { JsonValueKind.True => "sí", JsonValueKind.False => "no", _ => throw Protocol() };
            string responseKind = d.GetProperty("ResponseKind").GetString() switch { "access" => "acceso", "error" => "error", "other" => "otro", "undetermined" => "no determinado", _ => throw Protocol() };
            extended = $" Enlace: {linkContract}; ruta: {endpoint}; redirección: {redirected}; respuesta: {responseKind}.";
        }
        // For example, empty-body with status 200 and 0 bytes under schema 1 gives the reason,
        // then "HTTP 200.", "0 bytes.", then the closing sentence.
        return $"{reason} {(statusValue is { } s ? $"HTTP {s}." : "Sin código HTTP disponible.")} {(bodyBytes is { } b ? $"{b} bytes." : "Tamaño no disponible.")}{extended} La recepción está incompleta; los XML anteriores se conservan.";
    }

    /// <summary>
    /// The folder must pass the storage check. Its name must be CIEC-HTTP- followed by a GUID in N
    /// format (32 hex digits, with leaf[10..] skipping the 10-character prefix), and it must belong
    /// to the same destination, compared case-insensitively. The report must be exactly
    /// Resultado-HTTP-CIEC.json inside that folder.
    /// </summary>
    private static void CheckResult(CiecHttpResult result, CiecContext context)
    {
        string folder = SubmissionStoragePath.Check(result.Folder);
        string leaf = Path.GetFileName(folder);
        if (!leaf.StartsWith("CIEC-HTTP-", StringComparison.Ordinal) || !Guid.TryParseExact(leaf[10..], "N", out _)
            || !string.Equals(CiecWorkspace.DestinationOf(folder), context.Destination, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(result.Report, Path.Combine(folder, "Resultado-HTTP-CIEC.json"), StringComparison.OrdinalIgnoreCase))
            throw Protocol();
    }

    /// <summary>
    /// Every protocol violation produces this same message, which points the user to resuming the
    /// pending download.
    /// </summary>
    private static IOException Protocol() => new ExplainedIOException("El componente de descarga CIEC terminó sin una recepción verificable. Los XML ya descargados se conservan en la carpeta de trabajo del programa; inténtalo de nuevo con «Continuar descarga pendiente».");

    internal static string Failure(string code, int? transport = null)
    {
        // A non-null transport description from CiecTlsChain takes precedence over the code, which
        // is then ignored.
        string? tls = CiecTlsChain.DescribeTransport(transport);
        // Several codes share one message, and any unlisted code gets the generic closing message.
        return tls ?? code switch
        {
            "download-empty-body" => "La descarga devolvió una respuesta vacía. Los documentos pendientes y XML anteriores se conservan.",
            "download-not-xml" => "La descarga devolvió contenido que no es XML CFDI. Consulta el diagnóstico de descarga; no se aceptó el archivo.",
            "download-xml-not-cfdi" => "La descarga devolvió XML que no es un CFDI; permanece pendiente.",
            "download-cfdi-invalid" or "xml-scope" or "xml-period" => "El CFDI no pasó la validación local de estructura, UUID, RFC o fecha; permanece pendiente.",
            "download-library-rejected" => "La biblioteca rechazó un CFDI que pasa la validación XML local; no se aceptó el archivo. Consulta el diagnóstico de descarga.",
            "download-http-error" => "El portal rechazó la solicitud de descarga. Consulta el código HTTP en el diagnóstico de descarga.",
            "download-network-failed" => "Falló la conexión al descargar; se conservan los documentos pendientes y XML anteriores.",
            "download-response-unknown" => "No pudo clasificarse la respuesta de descarga. Se conserva el inventario pendiente.",
            "sat-limit" => "El SAT limitó temporalmente las descargas de esta sesión. Lo descargado se conserva; continúa los pendientes más tarde con una nueva autenticación. Para más de 2,000 XML conviene la descarga con e.firma.",
            "request-limit" => "Se alcanzó el límite de seguridad de solicitudes de esta sesión (crece con el número de XML). Lo descargado se conserva; continúa los pendientes con una nueva autenticación. Para más de 2,000 XML conviene la descarga con e.firma.",
            "query-response-unrecognized" => "La respuesta de consulta no es verificable, incluso si parece vacía. Se conserva el inventario pendiente; no se asume cero CFDI.",
            "storage-limit" or "inventory-limit" => "Se alcanzó el límite local del inventario (20,000 registros o 512 MB). Los originales permanecen; reduce el periodo en una nueva recepción.",
            "job-locked" or "job-invalid" => "El inventario no corresponde a la selección, está alterado o está siendo usado. Revisa el reporte y cierra únicamente tu otra operación de esta recepción.",
            "session-expired" or "session-or-access-rejected" => "La sesión venció o el SAT rechazó el acceso. Conserva el reporte y continúa pendientes con nueva autenticación humana.",
            "ciec-login-form-returned" => "El SAT devolvió el formulario de acceso. Revisa RFC, contraseña y CAPTCHA e inicia una nueva sesión.",
            "ciec-captcha-image-unavailable" or "ciec-captcha-answer-unavailable" => "El CAPTCHA no estuvo disponible. Inicia una nueva sesión.",
            "certificate-verification-failed" => "No se pudo comprobar el certificado de seguridad del SAT en esta computadora; por seguridad, no se envió información por esa conexión. Revisa que la fecha y la hora de Windows sean correctas. Si tu antivirus revisa las conexiones seguras (HTTPS), agrega una excepción para 3D Fiscal e inténtalo de nuevo.",
            "tls-handshake-failed" => "El SAT no aceptó la conexión segura desde esta computadora. Revisa que tu antivirus o firewall no bloquee a 3D Fiscal e inténtalo de nuevo.",
            "ciec-connection-failed" or "network-failed" => "Se perdió la conexión con el portal del SAT. Lo descargado se conserva; inténtalo de nuevo con «Continuar descarga pendiente».",
            "destination-unavailable" => "No se pudo crear la recepción en la carpeta elegida.",
            _ => "No se completó el acceso o la descarga SAT. Los XML ya recibidos se conservan; no se genera una entrega automática."
        };
    }

    /// <summary>
    /// Follows the same rule as the local Number helper: null gives null, otherwise an Int32 within
    /// the inclusive bounds, or a protocol error.
    /// </summary>
    internal static int? BoundedNumber(JsonElement element, int min, int max)
    {
        if (element.ValueKind == JsonValueKind.Null) return null;
        int value = element.GetInt32();
        if (value < min || value > max) throw Protocol();
        return value;
    }
}
