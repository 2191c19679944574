/*
 * Splits the context's date range into query slices. Issued slices come first when both directions
 * are requested. Issued dates get one slice per calendar month. Received dates get whole-month
 * slices only when allReceivedDays is set and the month lies fully inside the range; otherwise
 * they get one slice per day.
 */
namespace ControlCfdiFiscal.Services;

internal static class CiecAutoPlan
{
    internal static IReadOnlyList<CiecAutoSlice> Build(CiecContext context, bool allReceivedDays)
    {
        context = context.Checked();
        if ((context.To - context.From).TotalDays >= 366) throw new CiecAutoPause("La descarga automática admite hasta 366 días por tarea. Divide este intervalo para limitar solicitudes y conservar su revisión.");
        var result = new List<CiecAutoSlice>();
        foreach (var issued in context.Both ? new[] { true, false } : new[] { context.Issued })
        {
            for (var start = context.From; start <= context.To;)
            {
                // The slice ends on the last day of the start month, clipped to To; Jan 15 to Mar
                // 10 gives Jan 15–31, Feb 1–end, Mar 1–10.
                var end = new DateTime(start.Year, start.Month, DateTime.DaysInMonth(start.Year, start.Month));
                if (end > context.To) end = context.To;
                // With allReceivedDays, a partial received month like Jan 15–31 fails the Day == 1
                // test and becomes 17 daily slices.
                if (issued || allReceivedDays && start.Day == 1 && end.Day == DateTime.DaysInMonth(start.Year, start.Month)) result.Add(new CiecAutoSlice(issued, start, end, !issued));
                else for (var day = start; day <= end; day = day.AddDays(1)) result.Add(new CiecAutoSlice(false, day, day));
                start = end.AddDays(1);
            }
        }
        return result;
    }
}
