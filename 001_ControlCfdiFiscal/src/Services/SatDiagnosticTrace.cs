/*
 * Records one diagnostic session of SAT web-service calls as a JSON Lines file of fingerprints,
 * codes and timings. Enter builds a trace from a credential's public certificate. The constructor
 * hashes the certificate and its issuer, creates a new file, and makes the trace the ambient
 * Current for the async flow; Dispose restores the trace that was current before. Begin starts an
 * Operation for one phase. Each Operation writes a START line when it is created and a closing
 * line when it is disposed, carrying the status, codes and hashes recorded in between. The id of
 * the latest AUTH operation is stamped on later operations and on the session END line.
 */
using System;
using System.IO;
using System.Linq;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed partial class SatDiagnosticTrace : IDisposable
{
    /// <summary>
    /// AsyncLocal makes Current follow the async call chain, so nested traces stack through the
    /// previous field.
    /// </summary>
    private static readonly AsyncLocal<SatDiagnosticTrace?> ambient = new();

    /// <summary>
    /// The trace that was current when this one was created; Dispose puts it back only if this
    /// trace is still the current one.
    /// </summary>
    private readonly SatDiagnosticTrace? previous;
    private readonly string certificateSha256;
    private readonly string issuerDerSha256;
    private readonly string issuerTextSha256;
    private readonly string jobId;
    /// <summary>
    /// True when any character of the issuer's text form is above 127.
    /// </summary>
    private readonly bool issuerHasNonAscii;
    /// <summary>
    /// True when any content byte of a PrintableString value inside the issuer's DER is above 127.
    /// </summary>
    private readonly bool issuerPrintableHasNonAscii;
    private readonly FileStream stream;
    /// <summary>
    /// Serializes stream writes and the disposed flag across threads.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Id of the most recent AUTH operation; null until Begin("AUTH") is first called.
    /// </summary>
    private string? authenticationOperationId;
    private bool disposed;

    internal static SatDiagnosticTrace? Current => ambient.Value;

    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ImportadorGeneral",
        "DiagnosticosSAT");

    internal string JobId => jobId;

    internal string FilePath { get; }

    internal bool WriteFailed { get; private set; }

    /// <summary>
    /// 32 lowercase hex digits; it also goes into the file name, so each trace gets its own file.
    /// </summary>
    internal string TraceId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The copied certificate bytes are zeroed in finally, whether the constructor succeeds or
    /// throws.
    /// </summary>
    internal static SatDiagnosticTrace Enter(LocalRsaCredential credential, string jobId, string? folder = null)
    {
        var publicBytes = credential.CopyPublicCertificate();
        try
        {
            return new SatDiagnosticTrace(publicBytes, jobId, folder ?? DefaultFolder);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(publicBytes);
        }
    }

    private SatDiagnosticTrace(byte[] publicBytes, string jobId, string folder)
    {
        // Requires exactly 64 uppercase hex characters. Lowercase input fails, and so does a
        // trailing newline, because \z, unlike $, does not allow one.
        if (!Regex.IsMatch(jobId, "\\A[0-9A-F]{64}\\z", RegexOptions.CultureInvariant))
        {
            throw new ArgumentException("Identidad local inválida.");
        }

        this.jobId = jobId;
        using var certificate = X509CertificateLoader.LoadCertificate(publicBytes);
        // Three separate hashes: the whole certificate DER, the issuer DER, and the issuer's UTF-8
        // text. Two issuers that render the same text but are encoded differently can therefore be
        // told apart.
        certificateSha256 = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        issuerDerSha256 = Convert.ToHexString(SHA256.HashData(certificate.IssuerName.RawData));
        issuerTextSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(certificate.Issuer)));
        issuerHasNonAscii = certificate.Issuer.Any(c => c > 127);

        // Walks the issuer Name: a SEQUENCE of SETs, each holding SEQUENCE {OID, value}.
        // ReadEncodedValue keeps the value's tag and length bytes.
        var issuer = new AsnReader(certificate.IssuerName.RawData, AsnEncodingRules.DER).ReadSequence();
        while (issuer.HasData)
        {
            var relativeName = issuer.ReadSetOf();
            while (relativeName.HasData)
            {
                var attribute = relativeName.ReadSequence();
                attribute.ReadObjectIdentifier();
                var value = attribute.ReadEncodedValue().Span;
                // An attribute with extra elements makes the reader throw, and that exception
                // escapes the constructor and Enter.
                attribute.ThrowIfNotEmpty();
                // 0x13 is the PrintableString tag.
                if (value.Length > 2 && value[0] == 0x13)
                {
                    // Content starts after the tag and length bytes. A short-form length (high bit
                    // clear) is one byte, giving offset 2. A long form 0x8N adds N bytes; for
                    // example, 13 81 90 gives offset 3.
                    var offset = 2;
                    if ((value[1] & 0x80) != 0)
                    {
                        offset += value[1] & 0x7F;
                    }

                    for (var index = offset; index < value.Length; index++)
                    {
                        if (value[index] > 127)
                        {
                            issuerPrintableHasNonAscii = true;
                        }
                    }
                }
            }
        }

        // The folder is replaced by Check's result; the second Check call runs on the created
        // directory and its return value is discarded.
        folder = SubmissionStoragePath.Check(folder);
        Directory.CreateDirectory(folder);
        SubmissionStoragePath.Check(folder);
        // The name is built from a UTC time to the second plus TraceId, so two traces started in
        // the same second still get different names.
        FilePath = SubmissionStoragePath.Check(Path.Combine(
            folder,
            "SAT-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + TraceId + ".jsonl"));
        // CreateNew throws if the file already exists instead of overwriting it. FileShare.Read
        // lets other readers open the file while it is being written.
        stream = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // The trace becomes ambient only after the file is open, so a constructor that throws
        // leaves Current unchanged.
        previous = ambient.Value;
        ambient.Value = this;
        Write("SESSION", "START", null, null, DateTimeOffset.UtcNow, 0d, false, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Any phase outside the six names throws before any line is written.
    /// </summary>
    internal Operation Begin(string phase)
    {
        var valid = phase is "AUTH" or "SOLICITA_EMITIDOS" or "SOLICITA_RECIBIDOS" or "SOLICITA_FOLIO" or "VERIFICA" or "DESCARGA";
        if (!valid)
        {
            throw new ArgumentException("Fase diagnóstica inválida.");
        }

        var operationId = Guid.NewGuid().ToString("N");
        // Each AUTH replaces the remembered id, so later operations link to the latest
        // authentication. Operations begun before any AUTH carry null.
        if (phase == "AUTH")
        {
            authenticationOperationId = operationId;
        }

        // An AUTH operation uses its own id as its authentication id.
        return new Operation(this, phase, operationId, phase == "AUTH" ? operationId : authenticationOperationId);
    }

    /// <summary>
    /// Maps a SOAP action to a phase by ordinal, case-sensitive suffix match. An action matching
    /// none of the four suffixes becomes DESCARGA.
    /// </summary>
    internal static string Phase(string action)
    {
        if (action.EndsWith("/SolicitaDescargaEmitidos", StringComparison.Ordinal))
        {
            return "SOLICITA_EMITIDOS";
        }

        if (action.EndsWith("/SolicitaDescargaRecibidos", StringComparison.Ordinal))
        {
            return "SOLICITA_RECIBIDOS";
        }

        if (action.EndsWith("/SolicitaDescargaFolio", StringComparison.Ordinal))
        {
            return "SOLICITA_FOLIO";
        }

        if (action.EndsWith("/VerificaSolicitudDescarga", StringComparison.Ordinal))
        {
            return "VERIFICA";
        }

        return "DESCARGA";
    }

    /// <summary>
    /// Keeps only 1 to 6 ASCII digits: "5000" is kept, while "-1", "1234567" or null give null.
    /// </summary>
    private static string? Number(string? value)
    {
        if (value is null || !Regex.IsMatch(value, "\\A[0-9]{1,6}\\z", RegexOptions.CultureInvariant))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// The listed local codes are written unchanged; any other code goes through
    /// SatAccessDiagnostic.Normalize before reaching the file.
    /// </summary>
    private static string SafeFailure(string value)
    {
        switch (value)
        {
            case "CANCELADO":
            case "ERROR_RED":
            case "ERROR_DNS":
            case "ERROR_TLS":
            case "NO_COMPLETADO":
            case "ERROR_LECTURA":
            case "ERROR_CONEXION":
            case "TIEMPO_AGOTADO":
            case "RESPUESTA_INVALIDA":
            case "RESPUESTA_EXCESIVA":
            case "AUTENTICACION_RECHAZADA":
            case "HTTP_NO_EXITOSO":
            case "CONTEXTO_CERRADO":
            case "CONTEXTO_NO_VIGENTE":
                return value;
            default:
                return SatAccessDiagnostic.Normalize(value);
        }
    }

    /// <summary>
    /// Appends one JSON line. Only hashes, codes and times are written; a write that fails marks
    /// the trace as incomplete instead of breaking the operation, and nothing is written after
    /// disposal.
    /// </summary>
    private void Write(string phase, string outcome, string? operationId, string? authId, DateTimeOffset at, double durationMs,
        bool sent, int? http, string? failure, string? satCode, string? requestCode, string? requestState,
        string? satRequestIdHash, string? payloadHash)
    {
        // Serialized before taking the lock, so the lock covers only the file write. At is
        // converted to UTC, and DurationMs is rounded to one decimal, e.g. 12.345 becomes 12.3.
        var line = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = 1, TraceId, JobId = jobId, CertificateSha256 = certificateSha256, IssuerDerSha256 = issuerDerSha256,
            IssuerTextSha256 = issuerTextSha256, IssuerHasNonAscii = issuerHasNonAscii,
            IssuerPrintableHasNonAscii = issuerPrintableHasNonAscii, Phase = phase, Outcome = outcome,
            OperationId = operationId, AuthenticationId = authId, At = at.ToUniversalTime(),
            DurationMs = Math.Round(durationMs, 1), Sent = sent, Http = http, Failure = failure, SatCode = satCode,
            RequestCode = requestCode, RequestState = requestState, SatRequestIdSha256 = satRequestIdHash,
            PayloadSha256 = payloadHash,
        });
        lock (gate)
        {
            // The check sits inside the lock, so no line can be written after Dispose closes the
            // stream.
            if (disposed) return;
            try
            {
                stream.Write(line);
                stream.WriteByte((byte)'\n');
                // Flushing after each line means lines already written stay in the file even if
                // the trace is never disposed.
                stream.Flush();
            }
            catch (IOException)
            {
                // Only IOException is absorbed; other exceptions still reach the caller.
                WriteFailed = true;
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Written before disposed is set, because Write drops every line after disposal. The line
        // carries the last AUTH id.
        Write("SESSION", "END", null, authenticationOperationId, DateTimeOffset.UtcNow, 0d, false, null, null, null, null, null, null, null);
        lock (gate)
        {
            disposed = true;
            try
            {
                stream.Dispose();
            }
            catch (IOException)
            {
                WriteFailed = true;
            }
        }

        // If a later trace is still current in this flow, it is left in place.
        if (ReferenceEquals(ambient.Value, this))
        {
            ambient.Value = previous;
        }
    }

    /// <summary>
    /// Starts out failed with NO_COMPLETADO, so an operation disposed without Success or Failure
    /// logs a FAILURE line with that code.
    /// </summary>
    internal sealed class Operation : IDisposable
    {
        private readonly SatDiagnosticTrace owner;
        private readonly string phase;
        private readonly string id;
        private readonly string? authId;
        /// <summary>
        /// The wall-clock start is written as At. The duration comes from the Stopwatch timestamp,
        /// which clock changes do not affect.
        /// </summary>
        private readonly DateTimeOffset started = DateTimeOffset.UtcNow;
        private readonly long timestamp = Stopwatch.GetTimestamp();
        private bool sent;
        private bool complete;
        private bool disposed;
        private int? http;
        private string? failure = "NO_COMPLETADO";
        private string? satCode;
        private string? requestCode;
        private string? requestState;
        private string? satRequestIdHash;
        private string? payloadHash;

        internal Operation(SatDiagnosticTrace owner, string phase, string id, string? authId)
        {
            this.owner = owner;
            this.phase = phase;
            this.id = id;
            this.authId = authId;
            owner.Write(phase, "START", id, authId, started, 0d, false, null, null, null, null, null, null, null);
        }

        internal string Id => id;

        /// <summary>
        /// Only the SHA-256 of the payload is kept, not the payload itself.
        /// </summary>
        internal void MarkSend(byte[] payload)
        {
            sent = true;
            payloadHash = Convert.ToHexString(SHA256.HashData(payload));
        }

        /// <summary>
        /// A status outside 100 to 599 is ignored and the previous value stays.
        /// </summary>
        internal void Http(int status)
        {
            if (status >= 100 && status <= 599)
            {
                http = status;
            }
        }

        internal void Success()
        {
            complete = true;
            failure = null;
        }

        /// <summary>
        /// The last call wins: Failure after Success turns the outcome back to FAILURE.
        /// </summary>
        internal void Failure(string code)
        {
            complete = false;
            failure = SafeFailure(code);
        }

        /// <summary>
        /// Reads the first element in the service namespace that has a numeric CodEstatus and takes
        /// its codes from there. DTDs are prohibited, no resolver is used and documents are capped
        /// at 16777216 characters. On XmlException or ArgumentException the method returns quietly,
        /// keeping any fields set before the error.
        /// </summary>
        internal void Response(byte[] bytes)
        {
            try
            {
                using var memory = new MemoryStream(bytes, false);
                using var reader = XmlReader.Create(memory, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 16777216L,
                    IgnoreWhitespace = true,
                });
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element
                        || reader.NamespaceURI != "http://DescargaMasivaTerceros.sat.gob.mx")
                    {
                        continue;
                    }

                    var status = Number(reader.GetAttribute("CodEstatus"));
                    if (status is null)
                    {
                        continue;
                    }

                    satCode = status;
                    requestCode = Number(reader.GetAttribute("CodigoEstadoSolicitud"));
                    requestState = Number(reader.GetAttribute("EstadoSolicitud"));
                    var requestId = reader.GetAttribute("IdSolicitud");
                    // The request id is hashed only when it parses as a "D" GUID. It is
                    // re-formatted in lowercase first, so case variants give the same hash.
                    if (requestId is not null && Guid.TryParseExact(requestId, "D", out var parsed))
                    {
                        satRequestIdHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parsed.ToString("D"))));
                    }

                    // Later matching elements are ignored.
                    break;
                }
            }
            catch (Exception exception) when (exception is XmlException or ArgumentException)
            {
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // A completed AUTH gives SUCCESS, another completed phase gives RESPONSE, and anything
            // else gives FAILURE.
            var outcome = complete ? (phase == "AUTH" ? "SUCCESS" : "RESPONSE") : "FAILURE";
            owner.Write(
                phase,
                outcome,
                id,
                authId,
                started,
                Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds,
                sent,
                http,
                failure,
                satCode,
                requestCode,
                requestState,
                satRequestIdHash,
                payloadHash);
        }
    }
}
