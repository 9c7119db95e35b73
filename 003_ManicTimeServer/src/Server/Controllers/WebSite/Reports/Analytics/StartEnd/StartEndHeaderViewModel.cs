/*
 * Builds the summary header of the start/end report directly from grouped per-day work summaries.
 * CreateFromResult first flattens every group's days to the dates where some summary has an active
 * start. It then averages start, end and duration per date and across dates, and marks all three
 * as acceptable. Only when exactly one user id is passed does it resolve that user's required
 * presence window and expected duration, count late starts and early leaves, and re-judge the Ok
 * flags against those targets. Otherwise the counts stay null and both enabled flags stay false.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndHeaderViewModel
{
  public int? AverageStartTime { get; set; }
  public bool AverageStartTimeOk { get; set; }
    
  public int? AverageEndTime { get; set; }
  public bool AverageEndTimeOk { get; set; }
    
  public int? AverageDuration { get; set; }
  /// <summary>
  /// Nullable, unlike the other Ok flags, though CreateFromResult always assigns it.
  /// </summary>
  public bool? AverageDurationOk { get; set; }
    
  public int? TotalLateForWork { get; set; }
  public int? TotalEarlyLeave { get; set; }
  public bool TotalLateForWorkOk { get; set; }
  public bool TotalEarlyLeaveOk { get; set; }
  public bool RequiredPresenceEnabled { get; set; }
  public bool ExpectedUserWorkHoursEnabled { get; set; }

  public static StartEndHeaderViewModel CreateFromResult(
    DayStartShift                                                  dayStartShift,
    int?                                                           requiredPresenceFrom,
    int?                                                           requiredPresenceTo,
    int? expectedUserWorkHoursInSeconds,
    int[]                                                          userIds,
    Dictionary<int, int>                                           expectedUserWorkHoursByUser,
    Dictionary<int, Tuple<int, int>>                               expectedPresenceByUser,
    Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries
  )
  {
    // A null userIds array counts as not single-user, so every per-user check below is skipped.
    var isSingleUser = userIds?.Length == 1;

    // Dates whose summaries all lack ActiveStart are dropped; the result maps each remaining date
    // to its summaries.
    var dayWorkSummaries     = groupedDayWorkSummaries.SelectMany(a => a.Value.Where(d => d.Value.Any(c => c.ActiveStart.HasValue))).ToDictionary(a => a.Key, a => a.Value);

    var viewModel = new StartEndHeaderViewModel();

    // Each date's own average start is computed first, and those per-date values are then
    // averaged; a null per-date value is left out of the outer average rather than counted as
    // zero.
    viewModel.AverageStartTime = dayWorkSummaries.Any() ? (int?)dayWorkSummaries.Average(a => (long?)a.Value.AverageStartTime(g => g.ActiveStart, dayStartShift)?.ToTimeSpanSeconds()) : null;
    viewModel.AverageEndTime = dayWorkSummaries.Any() ? (int?)dayWorkSummaries.Average(a => (long?)a.Value.AverageEndTime(g => g.ActiveEnd, dayStartShift)?.ToTimeSpanSeconds()) : null;
    viewModel.AverageDuration = dayWorkSummaries.Any() ? (int?)dayWorkSummaries.Average(a => a.Value.Average(c => RangeService.GetDuration((TimeSpan?)c.ActiveStart?.ToTimeSpanSeconds(), (TimeSpan?)c.ActiveEnd?.ToTimeSpanSeconds()))) : null;
    viewModel.AverageStartTimeOk = true;
    viewModel.AverageEndTimeOk = true;
    viewModel.AverageDurationOk = true;
    
    var finalViewModel = viewModel;

    if (isSingleUser)
    {
      var allDaysWork      = dayWorkSummaries.Where(a => a.Value.Any(c => !c.IsWeekend)).SelectMany(a => a.Value).ToArray();
      var userRequiredFromTo = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(userIds![0], requiredPresenceFrom, requiredPresenceTo, expectedPresenceByUser);

      if (userRequiredFromTo.Item1.HasValue && userRequiredFromTo.Item2.HasValue)
      {
        finalViewModel.RequiredPresenceEnabled = true;
        
        // The required time is shifted by the day start, e.g. a day start of 14400 and a required
        // end of 61200 give a threshold of 46800 elapsed seconds.
        finalViewModel.TotalEarlyLeave = allDaysWork.Any() ? allDaysWork.Count(a => (long)a.ActiveEnd!.Value.EndTimeToElapsedSinceDayStart(dayStartShift) < (long?)userRequiredFromTo.Item2 - (long)dayStartShift.DayStartTime().ToTimeSpanSeconds()) : null;
        finalViewModel.TotalLateForWork = allDaysWork.Any() ? allDaysWork.Count(a => (long)a.ActiveStart!.Value.StartTimeToElapsedSinceDayStart(dayStartShift) > (long?)userRequiredFromTo.Item1 - (long)dayStartShift.DayStartTime().ToTimeSpanSeconds()) : null;
        finalViewModel.TotalEarlyLeaveOk = !finalViewModel.TotalEarlyLeave.HasValue || finalViewModel.TotalEarlyLeave <= 0;
        finalViewModel.TotalLateForWorkOk = !finalViewModel.TotalLateForWork.HasValue || finalViewModel.TotalLateForWork <= 0;
        // The average start is compared with the unshifted required start, so 32000 against 32400
        // is Ok and 33000 is not.
        finalViewModel.AverageStartTimeOk = !finalViewModel.AverageStartTime.HasValue || finalViewModel.AverageStartTime <= userRequiredFromTo.Item1.Value;
        finalViewModel.AverageEndTimeOk = !finalViewModel.AverageEndTime.HasValue || finalViewModel.AverageEndTime >= userRequiredFromTo.Item2.Value;
      }
      
      // A user-specific expected duration wins, and the global setting is used only when none is
      // found.
      var expectedDuration = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(userIds![0], expectedUserWorkHoursByUser) ?? expectedUserWorkHoursInSeconds;

      if (expectedDuration != null)
      {
        finalViewModel.ExpectedUserWorkHoursEnabled = true;

        if (finalViewModel.AverageDuration != null)
        {
          // For example, an average of 27000 against an expected 28800 gives -1800, so the
          // duration is marked not Ok.
          finalViewModel.AverageDurationOk = finalViewModel.AverageDuration - expectedDuration >= 0;
        }
      }
    }
    
    return finalViewModel;
  }
}
