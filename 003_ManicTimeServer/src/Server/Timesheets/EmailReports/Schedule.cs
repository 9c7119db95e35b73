using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

/// <summary>
/// When a scheduled e-mail goes out, at its time of day in a time zone: every day, on days of the week, on a day
/// of each month or on a day of a year (a day past a month's end is its last day).
/// </summary>
public class Schedule
{
    private readonly ScheduleFrequency _frequency;
    private readonly int? _month;
    private readonly int? _day;
    private readonly int[] _daysOfWeek;
    private readonly TimeOnly _timeOfDay;

    private Schedule(ScheduleFrequency frequency, int? month, int? day, int[] daysOfWeek, TimeOnly timeOfDay)
    {
        _frequency = frequency;
        _month = month;
        _day = day;
        _daysOfWeek = daysOfWeek ?? Array.Empty<int>();
        _timeOfDay = timeOfDay;
    }

    public static Schedule CreateFromSettings(ScheduleSettings settings) =>
        new(Enum.Parse<ScheduleFrequency>(settings.Frequency, true), settings.Month, settings.Day, settings.DaysOfWeek, settings.TimeOfDay);

    /// <summary>
    /// The last time (UTC) after <paramref name="lastUtc"/> that is due by <paramref name="utcNow"/>, so that times
    /// missed while the server was down go once; else the next time after <paramref name="lastUtc"/>.
    /// </summary>
    public DateTimeSeconds GetNextScheduledUtcTime(DateTimeSeconds lastUtc, DateTimeSeconds utcNow, TimeZoneInfo timeZone)
    {
        DateTimeSeconds? next = null;
        var lastDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utcNow > lastUtc ? utcNow : lastUtc, timeZone)).AddYears(1);
        for (var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(lastUtc, timeZone)); day <= lastDay; day = day.AddDays(1))
        {
            if (!IsScheduledDay(day))
                continue;
            var local = day.ToDateTime(_timeOfDay);
            DateTimeSeconds utc = TimeZoneInfo.ConvertTimeToUtc(timeZone.IsInvalidTime(local) ? local.AddHours(1) : local, timeZone);
            if (utc <= lastUtc)
                continue;
            if (utc > utcNow)
                return next ?? utc;
            next = utc;
        }
        return next ?? DateTime.MaxValue;
    }

    private bool IsScheduledDay(DateOnly day) => _frequency switch
    {
        ScheduleFrequency.Daily => true,
        ScheduleFrequency.Weekly => _daysOfWeek.Contains((int)day.DayOfWeek),
        ScheduleFrequency.Monthly => day.Day == Math.Min(_day ?? 1, DateTime.DaysInMonth(day.Year, day.Month)),
        _ => day.Month == (_month ?? 1) && day.Day == Math.Min(_day ?? 1, DateTime.DaysInMonth(day.Year, day.Month))
    };
}
