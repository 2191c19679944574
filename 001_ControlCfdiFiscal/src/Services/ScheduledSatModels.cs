/*
 * Defines the stored schedule record for one RFC and the slot a due run is described by. Validate
 * is the check that reading, writing and the calendar run on a plan before using it.
 */
using System.Text.Json.Serialization;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Estado local mínimo protegido por la cuenta Windows. Carece de carpetas,
/// fecha inicial, última época y credenciales; toda consulta se revalida juntos.
/// </summary>
internal sealed record ScheduledSatPlan(
    int Version,
    string Rfc,
    string Revision,
    ScheduledFrequency Frequency,
    TimeOnly LocalTime,
    DayOfWeek Weekday,
    int MonthDay,
    ScheduledPeriod Period,
    bool Emitidos,
    bool Recibidos,
    bool Enabled,
    DateTimeOffset CreatedUtc,
    DateOnly? LastClaimedLocalDate,
    ScheduledOutcome LastOutcome,
    string? LastJobId)
{
    /// <summary>
    /// Returns the same instance so a call can be chained after deserialization. Any failed check
    /// throws instead of correcting the value.
    /// </summary>
    internal ScheduledSatPlan Validate()
    {
        SatDownloadQuery.ValidateRfc(Rfc);
        // Revision must be 32 hex digits without dashes, LocalTime a whole minute, and MonthDay
        // 1–28 even for plans that are not monthly. At least one direction must be selected.
        // CreatedUtc must be a nonzero UTC instant, the claimed date no later than two years from
        // now, and LastJobId either null or 64 characters of digits and uppercase A–F.
        if (Version != 1 || !Guid.TryParseExact(Revision, "N", out _) ||
            !Enum.IsDefined(Frequency) || !Enum.IsDefined(Weekday) ||
            !Enum.IsDefined(Period) || !Enum.IsDefined(LastOutcome) ||
            LocalTime.Second != 0 || LocalTime.Millisecond != 0 ||
            MonthDay is < 1 or > 28 ||
            (!Emitidos && !Recibidos) || CreatedUtc == default ||
            CreatedUtc.Offset != TimeSpan.Zero ||
            (LastClaimedLocalDate is { } claimed &&
             claimed.ToDateTime(TimeOnly.MinValue) > DateTime.UtcNow.AddYears(2)) ||
            (LastJobId is not null &&
             (LastJobId.Length != 64 || LastJobId.Any(static c =>
                 (c is < '0' or > '9') && c is not (>= 'A' and <= 'F')))))
        {
            throw new InvalidDataException("Programación local incompatible; conserva el archivo para revisión.");
        }

        return this;
    }
}

/// <summary>Turno venido durante suspensión o un reinicio posterior.</summary>
internal sealed record ScheduledSatSlot(DateOnly LocalDate, DateTimeOffset DueUtc);
