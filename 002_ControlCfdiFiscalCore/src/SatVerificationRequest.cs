/*
 * Prepares the body of a download-verification request and keeps a bounded, ordered history of
 * verification attempts for one request id and requester RFC. The request type never signs or
 * submits anything; it builds an unsigned XML body and checks each attempt by passing it through a
 * history. The history constructor enforces the id and RFC formats. Record enforces the
 * per-attempt rules: matching identifiers, ordered non-overlapping times, exactly one of response
 * or failure, a restricted failure code and a cap on the number of attempts.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Solicitud local de verificación de descarga SAT. No obtiene FIEL ni firma SOAP
/// y, por tanto, no realiza ninguna operación de red.
/// </summary>
public sealed class SatVerificationRequest
{
    public const string SoapAction = "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga";
    public static readonly Uri Endpoint = new("https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc");

    readonly string requestId, requesterRfc;
    public bool IsSigned => false;
    public bool IsSubmitted => false;

    public SatVerificationRequest(string requestId, string requesterRfc)
    {
        // Building a history that is thrown away runs its id and RFC checks, so invalid
        // identifiers throw here.
        _ = new SatVerificationHistory(requestId, requesterRfc);
        this.requestId = requestId; this.requesterRfc = requesterRfc;
    }

    public XElement CreateUnsignedBody()
    {
        XNamespace ns = "http://DescargaMasivaTerceros.sat.gob.mx";
        return new XElement(ns + "VerificaSolicitudDescarga", new XElement(ns + "solicitud",
            new XAttribute("IdSolicitud", requestId),
            new XAttribute("RfcSolicitante", requesterRfc)));
    }

    public SatVerificationHistory CreateHistory() => new(requestId, requesterRfc);

    public SatVerificationAttempt BindAttempt(DateTimeOffset startedUtc, DateTimeOffset completedUtc,
        SatDownloadVerification? response, string? failure)
    {
        var attempt = new SatVerificationAttempt(requestId, requesterRfc, startedUtc, completedUtc, response, failure);
        // Record runs on a new, empty history, so the attempt is checked on its own and this call
        // keeps no record of it.
        CreateHistory().Record(attempt);
        return attempt;
    }
    public override string ToString() => "Verificación local sin firma y no enviada (identificadores omitidos)";
}

/// <summary>Asociación entre una respuesta o un fallo y un IdSolicitud.</summary>
public sealed record SatVerificationAttempt(string RequestId, string RequesterRfc, DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc, SatDownloadVerification? Response, string? Failure)
{
    public DateTimeOffset? RetryNotBeforeUtc { get; init; }
    public int? HttpStatus { get; init; }
    public override string ToString() => "Intento de verificación SAT (identificadores omitidos)";
}

/// <summary>
/// Historial local acotado de una solicitud. No realiza red ni valida FIEL;
/// evita mezclar verificaciones de otra solicitud o continuar tras un fallo.
/// </summary>
public sealed class SatVerificationHistory
{
    public const int MaxAttempts = 1000;
    readonly string requestId, requesterRfc;
    internal string RequestId => requestId;
    internal string RequesterRfc => requesterRfc;
    readonly List<SatVerificationAttempt> attempts = [];
    public IReadOnlyList<SatVerificationAttempt> Attempts { get; }
    public SatVerificationAttempt? Latest => attempts.Count == 0 ? null : attempts[^1];
    public SatVerificationAttempt? LastResponse => attempts.LastOrDefault(x => x.Response is not null);
    /// <summary>
    /// True only when the latest attempt has a response that allows package requests; a later
    /// failure makes it false even if an earlier response allowed them.
    /// </summary>
    public bool CanRequestPackages => Latest?.Response?.CanRequestPackages == true;

    public SatVerificationHistory(string requestId, string requesterRfc)
    {
        // The id must be 1 to 128 characters of ASCII letters, digits, hyphen or underscore.
        if (string.IsNullOrEmpty(requestId) || requestId.Length > 128 || requestId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new ArgumentException("Identificador de solicitud no admitido.", nameof(requestId));
        // Three or four letters (A-Z, Ñ, &), six digits and three uppercase alphanumerics give a
        // length of 12 or 13; lowercase is rejected because no case-insensitive option is set.
        if (requesterRfc is not { Length: 12 or 13 } || !Regex.IsMatch(requesterRfc, @"\A[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}\z", RegexOptions.CultureInvariant))
            throw new ArgumentException("RFC solicitante no admitido.", nameof(requesterRfc));
        this.requestId = requestId; this.requesterRfc = requesterRfc;
        Attempts = attempts.AsReadOnly();
    }

    public void Record(SatVerificationAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        if (attempt.RequestId != requestId || attempt.RequesterRfc != requesterRfc)
            throw new ArgumentException("La verificación pertenece a otra solicitud o contribuyente.", nameof(attempt));
        // Times must be set and in order, and an attempt may not start before the previous one
        // completed; starting exactly at that completion is allowed.
        if (attempt.StartedUtc == default || attempt.CompletedUtc < attempt.StartedUtc || Latest is not null && attempt.StartedUtc < Latest.CompletedUtc)
            throw new ArgumentException("Fechas de verificación incoherentes o superpuestas.", nameof(attempt));
        // Throws when both are null or both are set.
        if (attempt.Response is null == (attempt.Failure is null))
            throw new ArgumentException("Debe existir respuesta o fallo, nunca ambos.", nameof(attempt));
        // A failure code must be 1 to 64 characters of A-Z, 0-9 or underscore; the empty branch
        // lets valid codes and null through.
        if (attempt.Failure is { Length: <= 64 and > 0 } failure && failure.All(c => c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' || c == '_'))
        { } else if (attempt.Failure is not null) throw new ArgumentException("Código de fallo no admitido.", nameof(attempt));
        if (attempts.Count >= MaxAttempts) throw new InvalidOperationException("Se alcanzó el límite local de intentos de verificación.");
        // Records compare by value, so an equal copy of the latest attempt is rejected even when
        // it is a different instance.
        if (Latest == attempt) throw new ArgumentException("El intento ya está registrado.", nameof(attempt));
        attempts.Add(attempt);
    }
    public override string ToString() => "Historial local de verificación SAT (identificadores omitidos)";
}
