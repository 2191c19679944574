/*
 * Finds the most recent run a plan has come due for by walking local days back from today in the
 * given zone. For each matching day it turns the plan's local time into a UTC instant and keeps it
 * only if that instant lies between the plan's creation and now.
 */
namespace ControlCfdiFiscal.Services;

internal static class ScheduledSatCalendar
{
    /// <summary>El último turno vencido, nunca posterior a <paramref name="now"/> ni a su creación.</summary>
    internal static ScheduledSatSlot? LatestDue(
        ScheduledSatPlan plan,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        plan.Validate();
        ArgumentNullException.ThrowIfNull(zone);
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).Date);
        // 35 days always span more than the longest gap between two occurrences of a month day
        // from 1 to 28. Daily plans skip neither filter and so match every day.
        for (var offset = 0; offset < 35; offset++)
        {
            var date = today.AddDays(-offset);
            if (plan.Frequency == ScheduledFrequency.Weekly && date.DayOfWeek != plan.Weekday)
            {
                continue;
            }
            if (plan.Frequency == ScheduledFrequency.Monthly && date.Day != plan.MonthDay)
            {
                continue;
            }

            var local = date.ToDateTime(plan.LocalTime, DateTimeKind.Unspecified);
            // A time inside a spring-forward gap moves ahead a minute at a time; for example,
            // 02:30 under a 02:00→03:00 jump becomes 03:00. The day is skipped if the time is
            // still invalid after 180 minutes or has crossed into the next date.
            for (var minute = 0; zone.IsInvalidTime(local) && minute < 180; minute++)
            {
                local = local.AddMinutes(1);
            }
            if (zone.IsInvalidTime(local) || DateOnly.FromDateTime(local) != date)
            {
                continue;
            }

            // For a repeated fall-back hour, the larger offset gives the first occurrence, which
            // is the earlier UTC instant.
            var offsetAt = zone.IsAmbiguousTime(local)
                ? zone.GetAmbiguousTimeOffsets(local).Max()
                : zone.GetUtcOffset(local);
            var due = new DateTimeOffset(local, offsetAt).ToUniversalTime();
            // A slot not yet reached or older than the plan is passed over, so the scan goes on to
            // earlier days.
            if (due <= now.ToUniversalTime() && due >= plan.CreatedUtc)
            {
                return new ScheduledSatSlot(date, due);
            }
        }

        return null;
    }
}
