/*
 * Turns a calendar selection, a clock instant and a time zone into a SatDownloadPeriod.
 * SatPeriodResolver works in the zone's wall-clock time at whole seconds, clips the end at the
 * present and splits the span into one SatDownloadInterval per calendar month.
 * SatGeneralDownloadPlan then expands each interval into SatDownloadQuery objects by direction and
 * content, and each query fingerprints its criteria with SHA-256. SatCalculationPolicy stands
 * apart from the download path and maps a SatAssessment to a SatCalculationDecision. Interval and
 * period constructors are internal, so callers outside the assembly obtain them through the
 * resolver.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// This is the result of SatCalculationPolicy.Evaluate. InvalidatePreviousCalculation is true only
/// on paths that block use, and only when the caller reports that the document was counted before.
/// </summary>
public sealed record SatCalculationDecision(
    bool BlockAutomaticUse,
    bool RequireReview,
    bool InvalidatePreviousCalculation,
    string Reason);

/// <summary>
/// Conservative fiscal usability guard. It never converts ignorance into existence, cancellation,
/// deductibility, cash movement, or a permanently excluded operation.
/// </summary>
public static class SatCalculationPolicy
{
    /// <summary>
    /// Checks run in order and the first match wins, so a cancelled state is reported even when
    /// CancellationProcess also says cancelled. RequireReview is true on every path, and only the
    /// final path clears BlockAutomaticUse.
    /// </summary>
    public static SatCalculationDecision Evaluate(SatAssessment assessment, bool includedPreviously)
    {
        ArgumentNullException.ThrowIfNull(assessment);
        // Out-of-range enum values, such as a cast integer, throw instead of falling through to
        // the permissive last branch.
        if (!Enum.IsDefined(assessment.QueryOutcome) ||
            !Enum.IsDefined(assessment.DocumentState) ||
            !Enum.IsDefined(assessment.Cancelability) ||
            !Enum.IsDefined(assessment.CancellationProcess))
            throw new ArgumentException("Estado SAT desconocido.");
        // Without both a received response and a response time nothing is known, so use is blocked
        // but earlier calculations are left as they are.
        if (assessment.QueryOutcome != SatQueryOutcome.RespuestaRecibida ||
            assessment.RespondedUtc is null)
            return new(true, true, false, "Sin respuesta SAT comprobable. No implica cancelación ni inexistencia.");
        if (assessment.DocumentState == SatDocumentState.Cancelado)
            return new(
                true,
                true,
                includedPreviously,
                "CFDI cancelado: conservar XML e historial, revisar sustitución y cobros/pagos. No eliminar la operación ni modificar importes silenciosamente.");
        if (assessment.DocumentState is SatDocumentState.Desconocido or SatDocumentState.NoEncontrado)
            return new(true, true, includedPreviously, "Estado no resuelto: verificar datos y evidencia antes de utilizar el comprobante.");
        // This is reached only for a document state other than cancelled, unknown or not found, so
        // a cancelled process here contradicts the state.
        if (assessment.CancellationProcess is SatCancellationProcess.CanceladoSinAceptacion or SatCancellationProcess.CanceladoConAceptacion)
            return new(true, true, includedPreviously, "Respuesta inconsistente: vigente con proceso cancelado. Requiere nueva consulta y revisión.");
        // Any other combination allows automatic use, still with review.
        return new(
            false,
            true,
            false,
            "Vigente no equivale a deducible. Una solicitud pendiente o rechazada no se trata como cancelación confirmada. Revisar flujo de efectivo y requisitos fiscales.");
    }
}

public sealed class SatDownloadInterval
{
    public DateTime Start { get; }
    public DateTime End { get; }

    /// <summary>
    /// Both bounds are zone-free wall-clock times in whole seconds, with start strictly before end.
    /// SatPeriodResolver treats End as inclusive, so the intervals it builds sit one second apart.
    /// </summary>
    internal SatDownloadInterval(DateTime start, DateTime end)
    {
        if (start.Kind != DateTimeKind.Unspecified || end.Kind != DateTimeKind.Unspecified ||
            start.Ticks % TimeSpan.TicksPerSecond != 0 ||
            end.Ticks % TimeSpan.TicksPerSecond != 0 ||
            start >= end)
            throw new ArgumentException(
                "El intervalo debe tener inicio anterior al fin, segundos completos y horas de emisión sin conversión a UTC.");
        Start = start;
        End = end;
    }
    /// <summary>
    /// Returns fixed text rather than the bounds.
    /// </summary>
    public override string ToString() => "Intervalo local de preparación SAT";
}

public sealed class SatDownloadPeriod
{
    public DateOnly RequestedFrom { get; }
    public DateOnly RequestedThrough { get; }
    public DateTimeOffset CapturedUtc { get; }
    public string CalendarTimeZoneId { get; }
    public SatDownloadInterval Effective { get; }
    public IReadOnlyList<SatDownloadInterval> Intervals { get; }
    /// <summary>
    /// True when the effective end was clipped to the present, meaning it falls before 23:59:59 of
    /// RequestedThrough.
    /// </summary>
    public bool IsCutAtPresent =>
        Effective.End < SatPeriodResolver.EndOfDay(RequestedThrough);

    internal SatDownloadPeriod(
        DateOnly from, DateOnly through, DateTimeOffset captured, string zone,
        SatDownloadInterval effective, IEnumerable<SatDownloadInterval> intervals)
    {
        RequestedFrom = from;
        RequestedThrough = through;
        // Stored in UTC whatever offset the caller's clock value carries.
        CapturedUtc = captured.ToUniversalTime();
        CalendarTimeZoneId = zone;
        Effective = effective;
        // The sequence is copied into an array, so later changes to the source do not reach
        // Intervals.
        Intervals = Array.AsReadOnly(intervals.ToArray());
    }
    public override string ToString() => "Periodo preparado localmente; no enviado al SAT";
}

public static class SatPeriodResolver
{
    public const int MaxCalendarMonths = 72;

    public static SatDownloadPeriod CurrentMonth(DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = CalendarNow(now, zone);
        return Month(today.Year, today.Month, now, zone);
    }

    public static SatDownloadPeriod PreviousMonth(DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = CalendarNow(now, zone);
        // DateOnly cannot go below the first month of year 1, and AddMonths(-1) would throw there;
        // this check reports it as ArgumentException instead.
        if (today.Year == 1 && today.Month == 1) throw new ArgumentException("No existe un mes anterior representable.");
        var previous = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        return Month(previous.Year, previous.Month, now, zone);
    }

    public static SatDownloadPeriod CurrentYear(DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = CalendarNow(now, zone);
        // Runs from 1 January of the current local year through today; Resolve then clips today's
        // end at the present second.
        return Resolve(new DateOnly(today.Year, 1, 1), DateOnly.FromDateTime(today), now, zone);
    }

    public static SatDownloadPeriod Month(
        int year, int month, DateTimeOffset now, TimeZoneInfo zone)
    {
        var first = new DateOnly(year, month, 1);
        var last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        var today = DateOnly.FromDateTime(CalendarNow(now, zone));
        // Only a month starting after today is refused. The current month passes through
        // allowOpenMonth, and its end is clipped to now.
        if (first > today) throw new ArgumentException("El mes seleccionado está en el futuro.");
        return Resolve(first, last, now, zone, allowOpenMonth: true);
    }

    public static SatDownloadPeriod Range(
        DateOnly from, DateOnly through, DateTimeOffset now, TimeZoneInfo zone) =>
        Resolve(from, through, now, zone);

    private static SatDownloadPeriod Resolve(
        DateOnly from, DateOnly through, DateTimeOffset now, TimeZoneInfo zone,
        bool allowOpenMonth = false)
    {
        var current = CalendarNow(now, zone);
        var today = DateOnly.FromDateTime(current);
        if (from > through) throw new ArgumentException("La fecha inicial no puede ser posterior a la final.");
        if (from > today || (!allowOpenMonth && through > today))
            throw new ArgumentException("Selecciona fechas que no estén en el futuro.");
        // Counts the calendar months touched, inclusive: January of one year through December of
        // the next gives 12 + 12 − 1 + 1 = 24.
        var months = (through.Year - from.Year) * 12 + through.Month - from.Month + 1;
        if (months > MaxCalendarMonths)
            throw new ArgumentException("Este plan local admite hasta 72 meses; divide el trabajo. Esto no determina qué históricos conserva el SAT.");
        var start = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        var endOfThrough = EndOfDay(through);
        // The end is the earlier of 23:59:59 on the last requested day and the current local
        // second.
        var end = endOfThrough < current ? endOfThrough : current;
        // This happens when the period starts today and the local clock reads exactly 00:00:00.
        if (end <= start) throw new ArgumentException("El periodo aún no contiene un intervalo completo; vuelve a prepararlo más tarde.");
        var effective = new SatDownloadInterval(start, end);
        var intervals = new List<SatDownloadInterval>();
        // Walks month by month; the break, not the loop condition, ends the loop once a piece
        // reaches end.
        for (var cursor = start; cursor <= end;)
        {
            // Each piece ends at 23:59:59 on the last day of the cursor's month or at end,
            // whichever comes first. For example, a past range from the 20th of a 30-day month to
            // the 5th of the next gives [20th 00:00:00, 30th 23:59:59] and [1st 00:00:00, 5th
            // 23:59:59].
            var monthEnd = EndOfDay(new DateOnly(
                cursor.Year, cursor.Month, DateTime.DaysInMonth(cursor.Year, cursor.Month)));
            var intervalEnd = monthEnd < end ? monthEnd : end;
            // If end falls exactly at 00:00:00 of a new month, the last piece would have equal
            // bounds, which SatDownloadInterval rejects, so the previous piece is stretched to
            // that second instead. This cannot occur on the first piece, because end is already
            // known to be after start.
            if (cursor == intervalEnd && intervals.Count > 0)
                intervals[^1] = new SatDownloadInterval(intervals[^1].Start, intervalEnd);
            else
                intervals.Add(new SatDownloadInterval(cursor, intervalEnd));
            if (intervalEnd == end) break;
            // The next piece starts one second after the inclusive end, at 00:00:00 of the
            // following month.
            cursor = intervalEnd.AddSeconds(1);
        }
        return new(from, through, now, zone.Id, effective, intervals);
    }

    private static DateTime CalendarNow(DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // The instant is converted to wall-clock time in the zone, then truncated to the whole
        // second with Kind Unspecified, which matches SatDownloadInterval's rules. A null zone
        // throws here before anything else.
        var current = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        return new(current.Ticks - current.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
    }
    /// <summary>
    /// This is the last whole second of the day, and the intervals include it.
    /// </summary>
    internal static DateTime EndOfDay(DateOnly day) =>
        day.ToDateTime(new TimeOnly(23, 59, 59), DateTimeKind.Unspecified);
}

/// <summary>Immutable query parameters for a future local SAT download attempt.</summary>
public sealed class SatDownloadQuery
{
    /// <summary>
    /// This value is part of the hashed material, so changing it changes every CriteriaHash.
    /// </summary>
    public const string ContractVersion = "CFDI-1.5";
    public string RequesterRfc { get; }
    public SatDownloadDirection Direction { get; }
    public SatDownloadContent Content { get; }
    public SatRequestedDocumentState State { get; }
    public SatDownloadInterval Interval { get; }
    public string? Folio { get; }
    public string CriteriaHash { get; }

    public SatDownloadQuery(
        string requesterRfc, SatDownloadInterval interval, SatDownloadDirection direction,
        SatDownloadContent content, SatRequestedDocumentState state,
        string? folio = null)
    {
        ValidateRfc(requesterRfc);
        ArgumentNullException.ThrowIfNull(interval);
        if (!Enum.IsDefined(direction) || !Enum.IsDefined(content) || !Enum.IsDefined(state))
            throw new ArgumentException("Criterios de descarga no admitidos.");
        // Received XML may only be requested with the Vigente state. ForFolio and
        // SatGeneralDownloadPlan both pick Vigente in that case, so they pass this check.
        if (direction == SatDownloadDirection.Recibidos &&
            content == SatDownloadContent.Cfdi &&
            state != SatRequestedDocumentState.Vigente)
            throw new ArgumentException("La descarga de XML recibidos sólo admite comprobantes vigentes.");
        // A folio must parse as a non-empty D-format GUID that is already upper case, so a
        // lower-case UUID is refused; folios are allowed only with CFDI content.
        if (folio is not null &&
            (!Guid.TryParseExact(folio, "D", out var parsedFolio) ||
             parsedFolio == Guid.Empty ||
             folio != parsedFolio.ToString("D").ToUpperInvariant() ||
             content != SatDownloadContent.Cfdi))
            throw new ArgumentException("El folio selectivo debe ser un UUID canónico de CFDI.");
        RequesterRfc = requesterRfc;
        Interval = interval;
        Direction = direction;
        Content = content;
        State = state;
        Folio = folio;
        // Fields are joined with newlines in a fixed order, behind a version tag that differs for
        // folio queries. Times are written in invariant culture to the second, so equal criteria
        // give the same text on any machine.
        var material = string.Join("\n",
            folio is null ? "SatDownloadQuery-v1" : "SatDownloadFolioQuery-v1",
            ContractVersion,
            requesterRfc,
            direction.ToString(),
            content.ToString(),
            state.ToString(),
            interval.Start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            interval.End.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)) +
            (folio is null ? "" : "\n" + folio);
        // This is the SHA-256 of the UTF-8 text as 64 uppercase hex characters; a change to the
        // RFC, direction, content, state, bounds or folio changes it.
        CriteriaHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    internal static SatDownloadQuery ForFolio(
        string requesterRfc, string uuid, DateTime issuedAt, SatDownloadDirection direction)
    {
        // Unlike the constructor, this accepts any letter case, because the UUID is re-emitted in
        // upper case below. Keeping issuedAt below DateTime.MaxValue minus one second keeps
        // issuedAt.AddSeconds(1) representable.
        if (!Guid.TryParseExact(uuid, "D", out var parsed) || parsed == Guid.Empty ||
            issuedAt.Kind != DateTimeKind.Unspecified ||
            issuedAt.Ticks % TimeSpan.TicksPerSecond != 0 ||
            issuedAt >= DateTime.MaxValue.AddSeconds(-1))
            throw new ArgumentException("Folio o fecha de metadata no admitidos.");
        // Builds a one-second window starting at the issue time; for example, issued at 10:15:30
        // gives [10:15:30, 10:15:31].
        var interval = new SatDownloadInterval(issuedAt, issuedAt.AddSeconds(1));
        var state = direction == SatDownloadDirection.Recibidos
            ? SatRequestedDocumentState.Vigente
            : SatRequestedDocumentState.Todos;
        return new(requesterRfc, interval, direction, SatDownloadContent.Cfdi,
            state, parsed.ToString("D").ToUpperInvariant());
    }

    internal static void ValidateRfc(string rfc)
    {
        // Requires three or four letters from A–Z, Ñ or &, then six digits, then three letters or
        // digits, which makes 12 or 13 characters. The \A and \z anchors reject a trailing
        // newline.
        if (rfc is null or not ({ Length: 12 } or { Length: 13 }) ||
            !Regex.IsMatch(rfc, @"\A[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}\z", RegexOptions.CultureInvariant))
            throw new ArgumentException("El RFC debe tener estructura PF o PM, sin espacios ni caracteres adicionales.");
        // The six digits always start nine characters from the end. They are checked as yyMMdd
        // with the century fixed to 20, so month 13 or day 32 fails.
        var date = rfc.Substring(rfc.Length - 9, 6);
        if (!DateTime.TryParseExact("20" + date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new ArgumentException("La fecha incluida en la estructura del RFC no es válida.");
    }
    /// <summary>
    /// Returns fixed text, so the RFC does not appear when the query is formatted.
    /// </summary>
    public override string ToString() => "Criterios locales de descarga (RFC omitido; no autorizan envío)";
}

public sealed class SatGeneralDownloadPlan
{
    public SatDownloadPeriod Period { get; }
    public IReadOnlyList<SatDownloadQuery> Queries { get; }
    public bool IndividualXmlOnly { get; }

    public SatGeneralDownloadPlan(
        string requesterRfc, SatDownloadPeriod period,
        bool includeEmitidos = true, bool includeRecibidos = true, bool includeMetadata = true,
        bool individualXmlOnly = false)
    {
        ArgumentNullException.ThrowIfNull(period);
        SatDownloadQuery.ValidateRfc(requesterRfc);
        if (!includeEmitidos && !includeRecibidos) throw new ArgumentException("Selecciona emitidos o recibidos.");
        // An individual XML plan must be requested with includeMetadata false. The flag itself is
        // only stored and does not change which queries are made.
        if (individualXmlOnly && includeMetadata)
            throw new ArgumentException("El trabajo individual XML no incluye metadatos.");
        IndividualXmlOnly = individualXmlOnly;
        Period = period;
        var queries = new List<SatDownloadQuery>();
        // Within each interval the order is emitted XML, received XML, then emitted and received
        // metadata; for example, three monthly intervals with both directions and metadata give 3
        // × 4 = 12 queries.
        foreach (var interval in period.Intervals)
        {
            if (includeEmitidos && includeRecibidos)
            {
                queries.Add(new(requesterRfc, interval,
                    SatDownloadDirection.Emitidos, SatDownloadContent.Cfdi,
                    SatRequestedDocumentState.Vigente));
                queries.Add(new(requesterRfc, interval,
                    SatDownloadDirection.Recibidos, SatDownloadContent.Cfdi,
                    SatRequestedDocumentState.Vigente));
                if (includeMetadata)
                {
                    queries.Add(new(requesterRfc, interval,
                        SatDownloadDirection.Emitidos, SatDownloadContent.Metadata,
                        SatRequestedDocumentState.Todos));
                    queries.Add(new(requesterRfc, interval,
                        SatDownloadDirection.Recibidos, SatDownloadContent.Metadata,
                        SatRequestedDocumentState.Todos));
                }
            }
            else
            {
                // With one direction, each interval gives one XML query, plus one metadata query
                // when requested.
                var direction = includeEmitidos ? SatDownloadDirection.Emitidos : SatDownloadDirection.Recibidos;
                queries.Add(new(requesterRfc, interval, direction,
                    SatDownloadContent.Cfdi, SatRequestedDocumentState.Vigente));
                if (includeMetadata)
                    queries.Add(new(requesterRfc, interval, direction,
                        SatDownloadContent.Metadata, SatRequestedDocumentState.Todos));
            }
        }
        Queries = queries.AsReadOnly();
    }

    /// <summary>
    /// The text depends only on whether any metadata query exists.
    /// </summary>
    public override string ToString() =>
        Queries.Any(q => q.Content == SatDownloadContent.Metadata)
            ? "Plan local para XML y metadata; no enviado al SAT"
            : "Plan local para XML emitidos y recibidos; no enviado al SAT";
}
