/*
 * Holds one day's work figures for a group, built either from a single DayWorkSummary or by
 * merging several that share a date. ActiveStart, ActiveEnd and ActiveTime are computed once at
 * construction from the ActiveTimes array, using its first start and last end. CreateMerged checks
 * that dates and nonzero expected work times agree, pools all active intervals and joins them with
 * the day start shift. It then takes work time as either the total active time or the span from
 * first start to last end, and derives away time to match.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

public record GroupDayWorkSummary(
    DateOnly Date,
    TimeSpanSeconds WorkTime,
    TimeSpanSeconds ExpectedWorkTime,
    TimeSpanSeconds AwayTime,
    TimeOnlyInterval[] ActiveTimes)
{
    /// <summary>
    /// Computed once from the constructor's ActiveTimes; an empty array gives a null start and end
    /// and zero active time.
    /// </summary>
    public TimeOnlySeconds? ActiveStart { get; } = GetActiveStart(ActiveTimes);
    public TimeOnlySeconds? ActiveEnd { get; } = GetActiveEnd(ActiveTimes);
    public TimeSpanSeconds ActiveTime { get; } = GetActiveTime(ActiveTimes);

    public bool IsWeekend => Date.IsWeekend();
    /// <summary>
    /// Negative when less was worked than expected, for example 6h worked against 8h expected gives
    /// -2h.
    /// </summary>
    public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

    public static GroupDayWorkSummary Create(DayWorkSummary summary) =>
        new(
            Date: summary.Date,
            WorkTime: summary.WorkTime,
            ExpectedWorkTime: summary.ExpectedWorkTime,
            AwayTime: summary.AwayTime,
            ActiveTimes: summary.ActiveTimes
        );

    public static GroupDayWorkSummary CreateMerged(
        IEnumerable<DayWorkSummary> summaries,
        DayStartShift dayStartShift,
        bool workTimeEqualsActiveTime)
    {
        DateOnly? d = null;
        TimeSpanSeconds? expectedWorkTime = null;
        IEnumerable<TimeOnlyInterval> activeTimes = Array.Empty<TimeOnlyInterval>();
        foreach (DayWorkSummary s in summaries)
        {
            if (!d.HasValue)
            {
                d = s.Date;
            }
            else if (d != s.Date)
            {
                throw new ArgumentException("All summaries must have same date when merging");
            }

            // The first expected time is kept unless it is zero, in which case the first positive
            // one replaces it; later zeros are ignored, so 0, 8h, 0 yields 8h while 8h then 7h
            // throws.
            if (!expectedWorkTime.HasValue)
                expectedWorkTime = s.ExpectedWorkTime;
            else if (expectedWorkTime == TimeSpanSeconds.Zero && s.ExpectedWorkTime > TimeSpanSeconds.Zero)
                expectedWorkTime = s.ExpectedWorkTime;
            else if (s.ExpectedWorkTime > TimeSpanSeconds.Zero && expectedWorkTime != s.ExpectedWorkTime)
                throw new ArgumentException("All summaries must have same expected work time when merging");

            activeTimes = activeTimes.Concat(s.ActiveTimes);
        }

        // Reached only when the sequence was empty, so past this point expectedWorkTime is also
        // set.
        if (!d.HasValue)
        {
            throw new ArgumentException("No summaries to merge");
        }

        TimeOnlyInterval[] timeOnlyIntervals = activeTimes.JoinUnorderedIntervals(dayStartShift).ToArray();
        TimeSpanSeconds activeTime = GetActiveTime(timeOnlyIntervals);
        TimeSpanSeconds workTime;
        if (workTimeEqualsActiveTime)
        {
            workTime = activeTime;
        }
        else
        {
            if (timeOnlyIntervals.Any())
            {
                TimeOnlySeconds? activeStart = GetActiveStart(timeOnlyIntervals);
                TimeOnlySeconds? activeEnd = GetActiveEnd(timeOnlyIntervals);
                // Span from first start to last end; equal ends count as a full 86400-second day.
                workTime = activeEnd!.Value == activeStart!.Value
                    ? new TimeSpanSeconds(24L * 60 * 60)
                    : activeEnd.Value - activeStart.Value;
            }
            else
            {
                workTime = TimeSpanSeconds.Zero;
            }
        }

        // In active-time mode, away time is the sum of gaps between consecutive intervals;
        // otherwise it is span minus active time, so 09:00–12:00 and 13:00–17:00 give an 8h span,
        // 7h active and 1h away.
        TimeSpanSeconds awayTime = workTimeEqualsActiveTime
            ? TimeSpanSeconds.FromSeconds(
                timeOnlyIntervals
                    .SelectWithPrevious((a, c) => new TimeOnlyInterval(a.End, c.Start))
                    .Sum(a => (long) (a.End - a.Start)))
            : workTime - activeTime;

        return new GroupDayWorkSummary(d.Value, workTime, expectedWorkTime!.Value, awayTime, timeOnlyIntervals);
    }

    private static TimeOnlySeconds? GetActiveStart(TimeOnlyInterval[] a) => a.FirstOrDefault()?.Start;
    private static TimeOnlySeconds? GetActiveEnd(TimeOnlyInterval[] a) => a.LastOrDefault()?.End;
    /// <summary>
    /// An interval whose end equals its start counts as 24 hours, so 09:00–09:00 adds 86400 seconds
    /// rather than zero.
    /// </summary>
    private static TimeSpanSeconds GetActiveTime(TimeOnlyInterval[] a) =>
        (TimeSpanSeconds) a.Sum(c => c.End == c.Start ? 24L * 60 * 60 : (long) (c.End - c.Start));
}
