/*
 * Builds the personal dashboard's progress figures for one day from an array of per-day work
 * summaries. `Create` takes the selected day's summary for that day's start, end and active time,
 * and converts the required presence bounds with the day start shift. It then summarizes the other
 * days inside the window from `GetDataDateInterval`, giving average and longest work time and the
 * dates they span. Days with zero work time are left out of these statistics and out of the
 * start-time list.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardProgressModel(TimeOnlySeconds? StartTime,
                                             TimeOnlySeconds? EndTime,
                                             TimeSpanSeconds? ExpectedUserWorkHoursInSeconds,
                                             TimeSpanSeconds? ActiveTimeInSeconds,
                                             TimeSpanSeconds? RequiredPresenceFromInSeconds,
                                             TimeSpanSeconds? RequiredPresenceToInSeconds,
                                             TimeSpanSeconds? AvgWorktime,
                                             TimeSpanSeconds? LongestAtWork,
                                             DateOnly? AvgFromDate,
                                             DateOnly? AvgToDate,
                                             PersonalDashboardStartTimeModel[] StartTimes)
{
   /// <summary>
   /// The window runs from 60 days before `date` to `date`, both ends included, so it covers 61
   /// days.
   /// </summary>
   public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
   {
      return Interval.Create(date.AddDays(-60), date);
   }
      
   public static PersonalDashboardProgressModel Create(DateOnly date,
                                                       DayStartShift dayStartShift,
                                                       TimeSpanSeconds? expectedUserWorkHoursInSeconds,
                                                       TimeOnly? requiredStartTimeOfDay,
                                                       TimeOnly? requiredEndTimeOfDay,
                                                       DayWorkSummary[] daySummaries)
   {
      Interval<DateOnly> interval = GetDataDateInterval(date);
         
      // `First` throws if no summary has this date, so callers must include the selected day in
      // `daySummaries`.
      DayWorkSummary currentDaySummary = daySummaries.First(a => a.Date == date);

      // Removes the selected day's summary and anything outside the window, so the statistics
      // describe only the preceding days.
      DayWorkSummary[] overviewDaySummaries = daySummaries.Where(a => a != currentDaySummary && a.Date >= interval.Start && a.Date <= interval.End).ToArray();

      TimeOnlySeconds? startTime = currentDaySummary.ActiveStart;
      TimeOnlySeconds? endTime = currentDaySummary.ActiveEnd;
      // Active time is reported only when the day has an active start; otherwise it is null even
      // if `WorkTime` holds a value.
      TimeSpanSeconds? activeTimeInSeconds = currentDaySummary.ActiveStart != null ? currentDaySummary.WorkTime : null;
      // Both required bounds pass through `AsShiftedStartTime` with the same `dayStartShift`; a
      // missing time of day stays null.
      TimeSpanSeconds? requiredPresenceFromInSeconds = requiredStartTimeOfDay.HasValue ? (TimeSpanSeconds)TimeShiftHelper.AsShiftedStartTime(requiredStartTimeOfDay.Value.ToTimeSpan(), dayStartShift) : null;
      TimeSpanSeconds? requiredPresenceToInSeconds = requiredEndTimeOfDay.HasValue ? (TimeSpanSeconds)TimeShiftHelper.AsShiftedStartTime(requiredEndTimeOfDay.Value.ToTimeSpan(), dayStartShift) : null;

      DayWorkSummary[] overviewDaySummariesWithWorktime = overviewDaySummaries.Where(a => a.WorkTime > TimeSpanSeconds.Zero).ToArray();

      TimeSpanSeconds? avgWorktime = null;
      TimeSpanSeconds? longestAtWork = null;
      DateOnly? minFromDate = null;
      DateOnly? maxToDate = null;

      // `Average`, `Max` and `Min` throw on an empty sequence, so without work days all four
      // statistics stay null.
      if (overviewDaySummariesWithWorktime.Length != 0)
      {
         // Averages only the days with work, e.g. 8 h, 6 h and 7 h give 7 h, then casts the result
         // back to `TimeSpanSeconds`.
         avgWorktime = (TimeSpanSeconds)overviewDaySummariesWithWorktime.Average(a => a.WorkTime);
         longestAtWork = overviewDaySummariesWithWorktime.Max(a => a.WorkTime);
         // These are the earliest and latest days that contributed, not the window bounds.
         minFromDate = overviewDaySummariesWithWorktime.Min(a => a.Date);
         maxToDate = overviewDaySummariesWithWorktime.Max(a => a.Date);
      }

      // The other days keep their order from `daySummaries`, as `Where` does not sort; the
      // selected day is appended last, and only if it has work time.
      IEnumerable<DayWorkSummary> daySummariesOrdered = currentDaySummary.WorkTime > TimeSpanSeconds.Zero
                                                           ? overviewDaySummariesWithWorktime.Concat(new[] { currentDaySummary })
                                                           : overviewDaySummariesWithWorktime;

      PersonalDashboardStartTimeModel[] startTimes = daySummariesOrdered.Select(PersonalDashboardStartTimeModel.Create).ToArray();

      return new PersonalDashboardProgressModel(startTime,
                                                endTime,
                                                expectedUserWorkHoursInSeconds,
                                                activeTimeInSeconds,
                                                requiredPresenceFromInSeconds,
                                                requiredPresenceToInSeconds,
                                                avgWorktime,
                                                longestAtWork,
                                                minFromDate,
                                                maxToDate,
                                                startTimes);
   }
}
