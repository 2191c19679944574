/*
 * Checks how ScheduledSatCalendar picks the most recent due slot for daily, weekly and monthly
 * plans set for 09:00, using UTC as the local zone.
 */
using ControlCfdiFiscal.Services;

namespace ControlCfdiFiscal.Tests;

public partial class SatBatchTests
{
    /// <summary>
    /// Fixes 09:00, Monday and day 5 of the month, so only the frequency varies between cases.
    /// </summary>
    static ScheduledSatPlan Plan(ScheduledFrequency frequency) => new(1, "AAA010101AAA", Guid.NewGuid().ToString("N"), frequency,
        new TimeOnly(9, 0), DayOfWeek.Monday, 5, ScheduledPeriod.PreviousMonth, true, true, true,
        new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero), null, ScheduledOutcome.Idle, null);

    [Fact]
    public void ScheduledPlanRunsOnItsLatestSlotForItsFrequency()
    {
        // Wednesday 12 March 2025.
        var now = new DateTimeOffset(2025, 3, 12, 10, 0, 0, TimeSpan.Zero);

        Assert.Equal(new DateOnly(2025, 3, 12), ScheduledSatCalendar.LatestDue(Plan(ScheduledFrequency.Daily), now, TimeZoneInfo.Utc)!.LocalDate);
        // The latest Monday on or before Wednesday 12 March is 10 March.
        Assert.Equal(new DateOnly(2025, 3, 10), ScheduledSatCalendar.LatestDue(Plan(ScheduledFrequency.Weekly), now, TimeZoneInfo.Utc)!.LocalDate);
        // The monthly plan uses day 5, and 5 March has already passed by the 12th.
        Assert.Equal(new DateOnly(2025, 3, 5), ScheduledSatCalendar.LatestDue(Plan(ScheduledFrequency.Monthly), now, TimeZoneInfo.Utc)!.LocalDate);
        // Before 09:00 today's slot is not due yet, so the daily plan still points at yesterday.
        Assert.Equal(new DateOnly(2025, 3, 11), ScheduledSatCalendar.LatestDue(Plan(ScheduledFrequency.Daily), now.AddHours(-2), TimeZoneInfo.Utc)!.LocalDate);
    }
}
