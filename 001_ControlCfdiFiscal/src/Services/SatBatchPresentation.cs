/*
 * Turns a SAT download workflow snapshot into Spanish status text and flags on a batch progress
 * record. Observe recomputes a progress copy from the snapshot by calling HasNetworkOperation,
 * Summary (one Direction line per direction), Details and ReviewReason. Display then turns that
 * progress into the lines the user sees. It uses PublicationIssue and LocalFailure to read markers
 * inside Message. KeepIssue carries a publication issue from one progress record into the next, so
 * the issue is not lost while publication stays pending.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal static class SatBatchPresentation
{
    /// <summary>
    /// A null AuthorizedCriteria list allows every criteria hash; otherwise only the hashes it
    /// contains count.
    /// </summary>
    private static bool Allows(GeneralSatWorkflowResult value, string key) => value.AuthorizedCriteria?.Contains(key) ?? true;

/// <summary>
/// True when the workflow still has something to send or poll: an allowed request not yet
/// attempted, or tracking or a ready package that belongs to an allowed request awaiting
/// verification. Always false while the workflow is InUse.
/// </summary>
internal static bool HasNetworkOperation(GeneralSatWorkflowResult value)
{
    if (value.State == GeneralSatWorkflowState.InUse)
        return false;

    // Only hashes of allowed requests awaiting verification may drive the tracking and package
    // checks below; tracking and packages for other hashes are ignored.
    var accepted = value.Requests.Where(r => r.State == GeneralSatRequestState.AwaitingVerification && Allows(value, r.CriteriaHash)).Select(r => r.CriteriaHash)
        .ToHashSet(StringComparer.Ordinal);
    return value.Requests.Any(r => Allows(value, r.CriteriaHash) && r.State == GeneralSatRequestState.NotAttempted)
        || value.Tracking.Any(r => accepted.Contains(r.CriteriaHash) && r.State is GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting or GeneralSatTrackingState.Busy)
        || value.Packages.Any(r => accepted.Contains(r.CriteriaHash) && r.State == GeneralSatPackageState.Ready);
}

    /// <summary>
    /// Treats this exact combination of rejection codes as SAT producing no files, so Direction
    /// reports it as a plain status rather than a failure cause.
    /// </summary>
    internal static bool NoFiles(GeneralSatTrackingProgress value) =>
        value.State == GeneralSatTrackingState.Rejected && value.Code == "5000" &&
        value.RawState == 5 && value.RequestCode == "5004";

    /// <summary>
    /// Builds one line for a direction, for CFDI content only. Tracking and packages count only
    /// when their hash belongs to one of this direction's requests.
    /// </summary>
    internal static string Direction(GeneralSatWorkflowResult value, SatDownloadDirection direction)
    {
        var requests = value.Requests.Where(r => r.Content == SatDownloadContent.Cfdi && r.Direction == direction).ToArray();
        var keys = requests.Select(r => r.CriteriaHash).ToHashSet(StringComparer.Ordinal);
        var checks = value.Tracking.Where(r => r.Content == SatDownloadContent.Cfdi && r.Direction == direction && keys.Contains(r.CriteriaHash)).ToArray();
        var packages = value.Packages.Where(r => r.Content == SatDownloadContent.Cfdi && r.Direction == direction && keys.Contains(r.CriteriaHash)).ToArray();
        var side = direction == SatDownloadDirection.Emitidos ? "Emitidos" : "Recibidos";
        var adjective = direction == SatDownloadDirection.Emitidos ? "emitidas" : "recibidas";
        if (requests.Length == 0)
            return $"{side}: no incluidos en esta consulta.";
        // The empty verdict needs as many checks as requests, covering exactly the request hashes,
        // all Empty with a zero count; a missing check or a check in any other state falls through
        // to the detailed text.
        if (checks.Length == requests.Length && keys.SetEquals(checks.Select(t => t.CriteriaHash)) &&
            checks.All(t => t.State == GeneralSatTrackingState.Empty && t.CfdiCount == 0))
            return $"{side}: sin facturas {adjective} para el periodo y los filtros consultados.";
        var parts = new List<string>();
        // Only Waiting or PackagesAvailable checks with a count add to the total. If some requests are
        // unresolved, the text says the total covers only the resolved queries.
        var countChecks = checks.Where(t => t.CfdiCount.HasValue && t.State is GeneralSatTrackingState.Waiting or GeneralSatTrackingState.PackagesAvailable).ToArray();
        // Example: two requests, with one check Waiting and a count of 12, give known 12; since 1
        // < 2, the text reads "SAT informó 12 factura(s) en las consultas resueltas".
        var known = countChecks.Sum(t => t.CfdiCount!.Value);
        // Add is for failure causes. Its prefix depends on known, which is computed beforehand, so
        // every cause in one line shares the same wording. Neutral statuses go straight into
        // parts.
        void Add(string cause) => parts.Add((known > 0 ? $"No se pudo confirmar el resto de las facturas {adjective}: " : $"No se pudo confirmar si hay facturas {adjective}: ") + cause);
        if (known > 0) parts.Add($"SAT informó {known} factura(s){(countChecks.Length < requests.Length ? " en las consultas resueltas" : "")}");
        // Only packages with an id count; "parte de" is used when some identified packages are not
        // yet Saved.
        var saved = packages.Count(p => p.PackageId is not null && p.State == GeneralSatPackageState.Saved);
        var withPackage = packages.Count(p => p.PackageId is not null);
        if (saved > 0)
            parts.Add(saved == withPackage ? "archivos de descarga guardados" : "parte de los archivos de descarga guardados");
        if (checks.Any(NoFiles)) parts.Add("SAT no generó archivos para esta consulta");
        if (requests.Any(r => r.State == GeneralSatRequestState.Unconfirmed)) Add("SAT no confirmó la recepción de la solicitud");
        if (requests.Any(r => r.State == GeneralSatRequestState.Rejected305)) Add("SAT rechazó la e.firma; comprueba su vigencia y los archivos seleccionados");
        var responses = requests.Where(r => r.State == GeneralSatRequestState.ResponseWithoutTracking).ToArray();
        if (responses.Length > 0) Add("SAT respondió " + string.Join(" / ", responses.Select(r => r.ResponseCode ?? "sin código").Distinct()) + " sin una solicitud que pueda seguirse");
        // NoFiles rejections were already reported as a status, so they are left out of the
        // rejection cause.
        var rejected = checks.Where(t => t.State == GeneralSatTrackingState.Rejected && !NoFiles(t)).ToArray();
        if (rejected.Length > 0) Add("SAT rechazó la solicitud" + Codes(rejected));
        if (checks.Any(t => t.State == GeneralSatTrackingState.Expired)) Add("la solicitud venció en SAT");
        if (checks.Any(t => t.State == GeneralSatTrackingState.Error))
            Add("SAT no devolvió un resultado válido" + Codes(checks.Where(t => t.State == GeneralSatTrackingState.Error)));
        if (requests.Any(r => r.State == GeneralSatRequestState.Damaged) || checks.Any(t => t.State == GeneralSatTrackingState.Damaged))
            Add("no se pudo leer el resultado guardado");
        if (packages.Any(p => p.State == GeneralSatPackageState.Damaged)) parts.Add("no se pudieron comprobar los archivos descargados");
        if (packages.Any(p => p.State == GeneralSatPackageState.Unconfirmed)) parts.Add("no se pudo confirmar que los archivos terminaran de descargarse");
        // This cause is held back while any request or check is still in flight, unconfirmed,
        // erroring or damaged, because those states may still change the packages.
        if (packages.Any(p => p.State == GeneralSatPackageState.NeedsReview) &&
            !requests.Any(r => r.State is GeneralSatRequestState.InProgress or GeneralSatRequestState.Unconfirmed or GeneralSatRequestState.Damaged) &&
            !checks.Any(t => t.State is GeneralSatTrackingState.Busy or GeneralSatTrackingState.AwaitingReceipt or GeneralSatTrackingState.Error or GeneralSatTrackingState.Damaged))
            parts.Add("no se pudieron preparar los archivos para guardar");
        if (requests.Any(r => r.State == GeneralSatRequestState.NotAttempted)) parts.Add("solicitud aún sin enviar");
        if (checks.Any(t => t.State is GeneralSatTrackingState.ReadyToCheck or GeneralSatTrackingState.Waiting or GeneralSatTrackingState.Busy))
            parts.Add("descarga pendiente de respuesta de SAT");
        if (packages.Any(p => p.State == GeneralSatPackageState.Ready)) parts.Add("archivos listos en SAT; descarga pendiente");
        if (requests.Any(r => r.State == GeneralSatRequestState.InProgress) || checks.Any(t => t.State == GeneralSatTrackingState.Busy) ||
            packages.Any(p => p.State == GeneralSatPackageState.Busy))
            parts.Add("consulta en curso");
        // Fallback so the line never ends with only the side label.
        if (parts.Count == 0) Add("todavía no hay un resultado final");
        // Distinct drops repeated texts, for example when several checks produce the same cause.
        return $"{side}: " + string.Join("; ", parts.Distinct(StringComparer.Ordinal)) + ".";
    }

    private static string Codes(IEnumerable<GeneralSatTrackingProgress> checks)
    {
        // For each check the request code is preferred over the status code, and blank codes are
        // dropped. Returns an empty string when no code remains, so callers can append the result
        // without checking.
        var codes = checks.Select(t => t.RequestCode ?? t.Code).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToArray();
        return codes.Length == 0 ? "" : " (respuesta " + string.Join(" / ", codes) + ")";
    }

    internal static string Summary(GeneralSatWorkflowResult value)
    {
        var lines = new[] { Direction(value, SatDownloadDirection.Emitidos), Direction(value, SatDownloadDirection.Recibidos) };
        // These literals must match the text Direction returns for its empty verdict; if that
        // wording changes, the combined sentence is never produced.
        return lines[0] == "Emitidos: sin facturas emitidas para el periodo y los filtros consultados." && lines[1] == "Recibidos: sin facturas recibidas para el periodo y los filtros consultados."
            ? "Sin facturas emitidas ni recibidas en este periodo."
            : string.Join("\n", lines);
    }
    /// <summary>
    /// Empty string when the workflow needs no review.
    /// </summary>
    internal static string ReviewReason(GeneralSatWorkflowResult value) => value.HasReview ? Summary(value) : "";
    /// <summary>
    /// One line per request and per tracking entry, with packages left out; null values show as
    /// "sin código", "sin dato" or "no confirmada".
    /// </summary>
    internal static string Details(GeneralSatWorkflowResult value) => string.Join("\n",
        value.Requests.Select(r => $"{r.Direction} {r.Content} · criterio {r.CriteriaHash} · solicitud {r.State} · respuesta {r.ResponseCode ?? "sin código"}").Concat(
        value.Tracking.Select(t => $"{t.Direction} {t.Content} · criterio {t.CriteriaHash} · seguimiento {t.State} · CodEstatus {t.Code ?? "sin dato"} · EstadoSolicitud {t.RawState?.ToString() ?? "sin dato"} · CodigoEstadoSolicitud {t.RequestCode ?? "sin dato"} · cantidad {t.CfdiCount?.ToString() ?? "no confirmada"}")));
/// <summary>
/// Returns a copy of progress with every derived field recomputed from value; the other fields are
/// kept. Manual retry is possible for an unconfirmed CFDI request, or for a busy, awaiting or
/// erroring check whose raw state is 4, 5 or 6 with code 5000.
/// </summary>
internal static GeneralSatBatchProgress Observe(GeneralSatBatchProgress progress, GeneralSatWorkflowResult value) =>
    progress with
    {
        NetworkEligible = HasNetworkOperation(value),
        XmlSummary = Summary(value),
        TechnicalDetails = Details(value),
        ReviewReason = ReviewReason(value),
        UnconfirmedQueries = value.Requests.Count(r => r.Content == SatDownloadContent.Cfdi && r.State == GeneralSatRequestState.Unconfirmed),
        ConfirmedResponseRetryPossible = value.Requests.Any(r => r.Content == SatDownloadContent.Cfdi && r.State == GeneralSatRequestState.ResponseWithoutTracking && r.ResponseCode == "5002"),
        ManualRetryPossible = value.Requests.Any(r => r.Content == SatDownloadContent.Cfdi && r.State == GeneralSatRequestState.Unconfirmed) ||
            value.Tracking.Any(t => t.Content == SatDownloadContent.Cfdi && t.State is GeneralSatTrackingState.Busy or GeneralSatTrackingState.AwaitingReceipt or GeneralSatTrackingState.Error && t.RawState is 4 or 5 or 6 && t.Code == "5000")
    };

internal static string Display(GeneralSatBatchProgress value)
{
    var lines = new List<string>();
    // Removes a trailing counter sentence (pending and review counts, or partial-output counts)
    // from Message; the rest serves as the diagnostic line.
    var diagnostic = System.Text.RegularExpressions.Regex.Replace(value.Message, @"(?: Pendientes: \d+; revisión: \d+\.| Salida parcial disponible; pendientes SAT: \d+; consultas por revisar: \d+\.)$", "");
    if (value.XmlSummary.Length > 0) lines.Add(value.XmlSummary);
    else if (diagnostic.Length > 0 && value.StopReason != SatBatchStopReason.LocalFailure) lines.Add(diagnostic);
    var publicationDetail = PublicationIssue(diagnostic);
    var publicationDetailShown = false;
    if (value.PublicationVerified)
    {
        lines.Add(value.ExcelPath is null ? value.PublishedXml > 0 ? "XML guardados. Excel aún no comprobado." : "Excel aún no comprobado."
            : value.PublishedXml > 0 ? "XML y Excel guardados." : "Excel guardado.");
        // The PDF count is read back from the Message text, so this line appears only when Message
        // carries that phrase.
        var pdf = System.Text.RegularExpressions.Regex.Match(value.Message, @"(\d+) PDF con nota de revisión");
        if (pdf.Success) lines.Add($"{pdf.Groups[1].Value} PDF con nota de revisión; revisa la hoja Instrucciones del Excel.");
    }
    else if (value.PublicationPending)
    {
        // Records whether the issue was already included here, so it is not repeated below.
        publicationDetailShown = publicationDetail is not null;
        lines.Add(publicationDetail is null ? "Falta guardar o comprobar los archivos descargados." :
            "Falta guardar o comprobar los archivos: " + publicationDetail);
    }
    else if (value.State != GeneralSatBatchState.Connecting) lines.Add("No hay un Excel comprobado para este RFC.");
    // At most one of these is added, in this order of priority: the publication issue, the local
    // failure text, or the diagnostic.
    if (publicationDetail is not null)
    {
        if (!publicationDetailShown) lines.Add("No se completó la entrega de archivos: " + publicationDetail);
    }
    else if (value.StopReason == SatBatchStopReason.LocalFailure) lines.Add(LocalFailure(value));
    else if (value.CredentialFailure || value.StopReason == SatBatchStopReason.PublicationFailed) lines.Add(diagnostic);
    if (value.StopReason == SatBatchStopReason.UserStop) lines.Add("Proceso detenido por solicitud del usuario.");
    else if (value.StopReason == SatBatchStopReason.AccessExpired) lines.Add("El acceso venció. Habilítalo para continuar las consultas pendientes.");
    else if (value.StopReason == SatBatchStopReason.FollowUpLimit) lines.Add("Terminó el tiempo de seguimiento de esta sesión. Puedes continuar las consultas pendientes.");
    // Empty entries are dropped and duplicates removed, for example a diagnostic added both at the
    // top and again for a credential failure.
    return string.Join("\n", lines.Where(p => p.Length > 0).Distinct(StringComparer.Ordinal));
}
/// <summary>
/// Messages without the local-review prefix are shown unchanged. Otherwise TechnicalDetails is
/// matched against exception type names to give a friendlier text, with a generic fallback.
/// </summary>
private static string LocalFailure(GeneralSatBatchProgress value) =>
    !value.Message.StartsWith("La operación requiere revisión local", StringComparison.Ordinal) ? value.Message :
    value.TechnicalDetails switch
    {
        "UnauthorizedAccessException" => "Windows no permitió acceder a los archivos. Comprueba los permisos de la carpeta.",
        "DirectoryNotFoundException" => "La carpeta no está disponible. Comprueba la unidad y el destino.",
        "FileNotFoundException" => "No se encontró un archivo necesario. Restablece su ubicación.",
        "CryptographicException" => "No se pudo completar la operación. La aplicación informó un error de seguridad, sin precisar la causa.",
        "InvalidDataException" => "No se pudo leer la información local porque está incompleta o es incompatible.",
        "IOException" => "No se pudieron leer o guardar los archivos. Comprueba la carpeta de destino y que los archivos no estén bloqueados.",
        _ => "No se pudo completar la operación local. La aplicación no recibió un motivo más específico. Los archivos existentes se conservan."
    };

    /// <summary>
    /// Returns the text that follows the first marker found in message, or null if no marker
    /// appears. Markers are tried in list order, so an earlier marker wins even when a later one
    /// sits earlier in the string.
    /// </summary>
    internal static string? PublicationIssue(string message)
    {
        foreach (var marker in new[] { "Publicación local pendiente de revisión: ", "Archivos locales incompletos: ", "Archivos locales incompletos (" })
        {
            var start = message.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) continue;
            var detail = message[(start + marker.Length)..];
            // For the parenthesised marker, skips to just after the first "): ". Example:
            // "Archivos locales incompletos (3): falta X" gives "falta X". Without "): ", the
            // parenthesised part stays.
            if (marker.EndsWith('(') && detail.IndexOf("): ", StringComparison.Ordinal) is >= 0 and var close) detail = detail[(close + 3)..];
            // Drops a leading "No se completó la publicación local (…). " sentence so that only
            // its explanation remains.
            if (detail.StartsWith("No se completó la publicación local (", StringComparison.Ordinal) &&
                detail.IndexOf("). ", StringComparison.Ordinal) is >= 0 and var i) detail = detail[(i + 3)..];
            return detail;
        }
        return null;
    }

    /// <summary>
    /// Carries the prior record's publication issue into next while next is unverified, still
    /// pending and has no issue of its own.
    /// </summary>
    internal static GeneralSatBatchProgress KeepIssue(GeneralSatBatchProgress next, GeneralSatBatchProgress? prior)
    {
        if (prior is null || next.PublicationVerified || !next.PublicationPending || PublicationIssue(next.Message) is not null) return next;
        var issue = PublicationIssue(prior.Message);
        // Appends the issue with a marker that PublicationIssue looks for, so it survives into
        // later records. An empty or missing prior issue leaves next unchanged.
        return issue is not { Length: > 0 } ? next : next with { Message = next.Message + " Archivos locales incompletos: " + issue };
    }
}
