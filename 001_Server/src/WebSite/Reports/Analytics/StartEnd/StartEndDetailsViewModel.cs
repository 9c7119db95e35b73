/*
 * Builds the per-day rows of a start/end time report for one summary group, plus a header built
 * from the same inputs. Each selected date is matched to that group's active work summaries. Days
 * with activity get averaged start and end times, average active time and, for a single user,
 * expected duration and presence. Other days keep only calendar flags and a duration. Rows come
 * out in date order.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndDetailsViewModel
{
        public StartEndHeaderViewModel Header { get; set; }
        public StartEndDetailsItemViewModel[] Items { get; set; }

        public static StartEndDetailsViewModel CreateFromResult(
        Date fromDate,
        Date toDate,
        DayStartShift dayStartShift,
        int? expectedUserWorkInSeconds,
        DayOfWeek[] daysOfWeek,
        int? requiredPresenceFrom,
        int? requiredPresenceTo,
        RangeService rangeService,
        int[] userIds,
        Dictionary<int, Tuple<int, int>> expectedPresenceByUser,
        Dictionary<int, int> expectedUserWorkHoursByUser,
        WorkFreeDay[] workFreeDays,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        // A null daysOfWeek keeps every date in the range; otherwise only dates that fall on the
        // listed weekdays remain.
        var dates = fromDate
            .Through(toDate)
            .Where(d =>
                daysOfWeek == null
                || daysOfWeek.Any(dof => dof == d.DayOfWeek))
            .ToArray();

        // Single throws unless exactly one group is present. Days whose summaries all show zero
        // active time are dropped here, so they count as inactive below.
        var groupSummaries = groupedDayWorkSummaries.Single().Value
            .Where(x => x.Value.Any(ad => ad.ActiveTime > TimeSpanSeconds.Zero))
            .ToArray();

        var items = dates
            .Select(d =>
            {
                // With no match, the default pair has a null Value, which marks the day as
                // inactive.
                var summaries = groupSummaries
                    .SingleOrDefault(ad => ad.Key == d.ToDateOnly()).Value;

                var duration = summaries == null
                    ? null
                    : RangeService.GetDuration(
                        (TimeSpan?) summaries.AverageStartTime(x => x.ActiveStart, dayStartShift)?.ToTimeSpanSeconds(),
                        (TimeSpan?) summaries.AverageEndTime(x => x.ActiveEnd, dayStartShift)?.ToTimeSpanSeconds());

                // DurationDiff is null when there is no global expected work time. On a non-work
                // day the whole duration counts as surplus; otherwise, for example, a duration of
                // 30000 against 28800 expected gives 1200.
                var i = new StartEndDetailsItemViewModel
                {
                    Date = d.StartDateTime(),
                    WorkFreeDay = WorkFreeDayModel.Create(workFreeDays
                        .FirstOrDefault(x => x.Date == d.ToDateOnly())),
                    IsWeekend = rangeService.IsWeekend(d),
                    Duration = duration,
                    DurationDiff = !expectedUserWorkInSeconds.HasValue
                        ? null
                        : !rangeService.IsWorkDay(d)
                        ? duration
                        : duration - expectedUserWorkInSeconds
                };

                // Inactive days stop here, leaving the start, end, average and expected fields
                // unset.
                if (summaries == null)
                {
                    return i;
                }

                // Expectations apply only when exactly one user is reported, and that user's own
                // hours take precedence over the global value.
                i.ExpectedDuration = userIds.Length != 1
                    ? null
                    : CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds.First(), expectedUserWorkHoursByUser)
                      ?? expectedUserWorkInSeconds;

                var expectedPresence = userIds.Length != 1
                    ? new Tuple<int?, int?>(null, null)
                    : CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds.First(), requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser);

                i.StartTime = (int?) summaries.AverageStartTime(c => c.ActiveStart, dayStartShift)!.Value.ToTimeSpanSeconds();
                i.EndTime = (int?) summaries.AverageEndTime(c => c.ActiveEnd, dayStartShift)!.Value.ToTimeSpanSeconds();
                // Summing as long avoids int overflow, and integer division truncates, so 10 over
                // 3 summaries gives 3. The array is non-empty because days without activity were
                // filtered out above.
                i.AverageActiveTime = (int)(summaries.Sum(c => (long) c.ActiveTime) / summaries.Length);
                i.ExpectedStartTime = expectedPresence.Item1;
                i.ExpectedEndTime = expectedPresence.Item2;

                return i;
            })
            .OrderBy(x => x.Date)
            .ToArray();

        // The header receives the unfiltered grouped summaries, including the days with zero
        // activity.
        var header = StartEndHeaderViewModel.CreateFromResult(
            dayStartShift,
            requiredPresenceFrom,
            requiredPresenceTo,
            expectedUserWorkInSeconds,
            userIds,
            expectedUserWorkHoursByUser,
            expectedPresenceByUser,
            groupedDayWorkSummaries);

        return new StartEndDetailsViewModel
        {
            Header = header,
            Items = items
        };
    }
}
