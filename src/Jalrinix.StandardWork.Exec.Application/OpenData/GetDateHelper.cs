/*
 * Returns half-open ranges [start, end) for the current week, month and year from IClock.Now; each
 * end is the start of the next period.
 */
using Volo.Abp.Timing;

namespace Jalrinix.StandardWork.Exec.OpenData;

public static class GetDateHelper
{
    public static DateTime[] GetCurrentWeeks(IClock clock)
    {
        var today = clock.Now.Date;
        // Steps back to Monday. Sunday is 0, so (0+6)%7 = 6 days back, and Wednesday gives (3+6)%7
        // = 2.
        var start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        return new[] { start, start.AddDays(7) };
    }

    public static DateTime[] GetCurrentMonth(IClock clock)
    {
        var start = new DateTime(clock.Now.Year, clock.Now.Month, 1);
        return new[] { start, start.AddMonths(1) };
    }

    public static DateTime[] GetCurrentYear(IClock clock)
    {
        var start = new DateTime(clock.Now.Year, 1, 1);
        return new[] { start, start.AddYears(1) };
    }
}
