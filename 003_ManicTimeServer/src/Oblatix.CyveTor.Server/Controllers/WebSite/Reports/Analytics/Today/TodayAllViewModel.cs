/*
 * Builds one row per user for a one-day analytics table from each user's day work summaries,
 * stopwatch client states, last-active-time results and per-user expected presence and hours.
 * CreateFromResult takes the summary for the requested date and derives a day state (absent, away
 * or active) through GetUserDayState. It sets status text and icon color from a leave type when
 * there is one, and otherwise from the translated state name. It also sums worked against expected
 * time for the week and the month, leaving out today.
 */
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
  public class TodayAllViewModel
  {

    public string? UserId { get; set; }

    public string? UserDisplayName { get; set; }

    public string? Status { get; set; }

    public string? IconColor { get; set; }

    public int? StartTime { get; set; }

    public int? EndTime { get; set; }

    public bool? IsStartTimeOk { get; set; }

    public int? ExpectedStartTime { get; set; }

    public int? AwayDuringWork { get; set; }

    public int? SecondsSinceLastActiveTime { get; set; }

    public StopwatchViewModel[]? Stopwatch { get; set; }

    public int? ExpectedUserWorkHoursInSeconds { get; set; }

    public int? Duration { get; set; }
    public int? DeltaWeek { get; set; }

    public int? DeltaMonth { get; set; }

    public bool? HasOvertime { get; set; }

    public double? PercentAway { get; set; }

    public bool IsUserPresent { get; set; }

    public bool IsUserAbsent { get; set; }

    public static TodayAllViewModel[] CreateFromResult(Date date, Date weekStartDate, Date monthStartDate, GetLastActiveTimeGroup[] lastActiveTimeResult, bool requiredPresenceEnabled, int? requiredPresenceFrom, double generalExpectedUserWorkHours, ClientState[] clientStates, Dictionary<int, Tuple<int, int>> expectedPresenceByUser, Dictionary<int, int> expectedWorkHoursByUser, Dictionary<ServerUser, DayWorkSummary[]> dayWorkSummaryMapWithUsernames, Translation translation)
    {
      // Fallback used only when the user has no own expected duration; for example, 7.5 hours
      // gives 27000 seconds.
      int expectedUserWorkHoursInSeconds = Convert.ToInt32(TimeSpan.FromHours(generalExpectedUserWorkHours).TotalSeconds);

      return dayWorkSummaryMapWithUsernames.Select(x =>
      {
        // Keeps only days with activity or days the user should be at work. Both the day lookup
        // and the week and month sums use this filtered set, so a day with neither counts as
        // absent.
        var data = x.Value.Where(e => e.ActiveTime > TimeSpanSeconds.Zero || e.ShouldBeAtWork).ToArray();
        // SingleOrDefault throws if more than one summary has the requested date.
        var clientState = data.SingleOrDefault(e => e.Date == date.ToDateOnly());
        // Read from the unfiltered summaries, so leave still shows on a day with no activity and
        // no work obligation.
        var status = x.Value.SingleOrDefault(e => e.Date == date.ToDateOnly())?.LeaveType;
        var userDayState = GetUserDayState(date, clientState);
        var userDayStateAsString = userDayState.ToString();

        var result = new TodayAllViewModel();

        result.UserId = x.Key.UserId.ToString();
        result.UserDisplayName = x.Key.DisplayName;
        // A leave name wins. Otherwise an active state on a date other than today shows
        // presentAtWork, and every other case uses the key userDayStateOptions.<state>, for
        // example userDayStateOptions.away.
        result.Status = status != null ? status.Name : userDayStateAsString == UserDayState.Active.ToString() && !date.Equals(Date.Today) ? translation.Mapper.GetValueOrDefault($"presentAtWork") : translation.Mapper.GetValueOrDefault($"userDayStateOptions.{userDayStateAsString.ToLowerInvariant()}");
        result.IconColor = status != null ? status.Color : $"var(--status-{userDayStateAsString.ToLowerInvariant()}-background)";
        result.IsUserAbsent = userDayStateAsString == UserDayState.Absent.ToString();
        // A user with a leave type is never counted as present, even when active.
        result.IsUserPresent = !result.IsUserAbsent && status == null;

        Tuple<int?, int?> requiredPresence = CustomWorkTimeSettingsHelper.GetRequiredPresenceForUser(x.Key.UserId, requiredPresenceFrom, null, expectedPresenceByUser);

        result.ExpectedStartTime = requiredPresenceEnabled ? requiredPresence.Item1 : null;
        result.StartTime = clientState?.ActiveStart != null ? (int)clientState.ActiveStart.Value.ToTimeSpanSeconds() : null;
        result.EndTime = clientState?.ActiveEnd != null ? (int)clientState.ActiveEnd.Value.ToTimeSpanSeconds() : null;
        // With lifted comparison, a null on either side makes the first test false, so the null
        // checks then mark the start as fine. A start of 30600 against an expected 28800 gives
        // false.
        result.IsStartTimeOk = result.StartTime <= result.ExpectedStartTime || result.StartTime == null || result.ExpectedStartTime == null;
        result.Stopwatch = clientStates.Where(e => e.UserId == x.Key.UserId).Select(e => new StopwatchViewModel(e.StopwatchState)).ToArray();
        result.Duration = clientState?.WorkTime != null ? (int)clientState.WorkTime.Value : null;
        result.ExpectedUserWorkHoursInSeconds = CustomWorkTimeSettingsHelper.GetExpectedDurationForUser(x.Key.UserId, expectedWorkHoursByUser) ?? expectedUserWorkHoursInSeconds;
        result.AwayDuringWork = clientState?.AwayTime != null ? (int)clientState.AwayTime.Value : null;
        // For example, 2000 seconds away over 28800 worked gives 6.944, which rounds to 6.9.
        result.PercentAway = result.AwayDuringWork != null && result.Duration != null ? Math.Round((double)((double)result.AwayDuringWork.Value / result.Duration.Value * 100), 1) : null;
        var userIdAsString = x.Key.UserId.ToString();

        // Only users present in the last-active-time result get a value; the others keep null.
        if (lastActiveTimeResult.Any(x => x.GroupId == userIdAsString))
          result.SecondsSinceLastActiveTime = GetSecondsSinceLastActiveTime(date, lastActiveTimeResult.Single(x => x.GroupId == userIdAsString).LastActiveTime);

        // Today is left out of both sums even when another date is requested, so the deltas cover
        // only the other days from the period start.
        var dataInWeek = data.Where(e => e.Date >= weekStartDate.ToDateOnly() && e.Date != Date.Today.ToDateOnly()).ToArray();
        var dataInMonth = data.Where(e => e.Date >= monthStartDate.ToDateOnly() && e.Date != Date.Today.ToDateOnly()).ToArray();
        var expectedInWeek = (int)dataInWeek.Sum(e => e.ExpectedWorkTime);
        var workTimeInWeek = (int)dataInWeek.Sum(e => e.WorkTime);
        var expectedInMonth = (int)dataInMonth.Sum(e => e.ExpectedWorkTime);
        var workTimeInMonth = (int)dataInMonth.Sum(e => e.WorkTime);
        // A positive value means more was worked than expected; for example, 90000 worked against
        // 86400 expected gives 3600.
        result.DeltaWeek = workTimeInWeek - expectedInWeek;
        result.DeltaMonth = workTimeInMonth - expectedInMonth;
        // With lifted arithmetic, a null Duration makes the comparison false, so there is no
        // overtime.
        result.HasOvertime = requiredPresenceEnabled && result.ExpectedUserWorkHoursInSeconds > 0 && result.Duration - result.ExpectedUserWorkHoursInSeconds > 0;

        return result;
      }).ToArray();
    }

    /// <summary>
    /// Returns null unless the date is today and a last active time exists. Activity within the
    /// last ten minutes counts as 0; anything older gives the full number of seconds since it.
    /// </summary>
    private static int? GetSecondsSinceLastActiveTime(Date date, DateTime? lastActiveTime)
    {
      if (lastActiveTime == null || date != Date.Today)
        return null;

      DateTime now = DateTime.Now.AddMinutes(-10);

      if (now < lastActiveTime)
        return 0;

      return Convert.ToInt32((DateTime.Now - lastActiveTime.Value).TotalSeconds);
    }

    private static UserDayState GetUserDayState(Date date, DayWorkSummary? clientState)
    {
      // Having no active end on the selected day, including having no summary at all, means
      // absent.
      if (clientState?.ActiveEnd == null)
        return UserDayState.Absent;

      // Past or future dates with activity are always active, because the away check only makes
      // sense against the current time.
      if (date != Date.Today)
        return UserDayState.Active;


      // Compares only times of day: today, a user whose active end is ten or more minutes before
      // now is away.
      var isAway = DateTime.Now.AddMinutes(-10).TimeOfDay >= clientState.ActiveEnd.Value.ToTimeSpan();

      return isAway ? UserDayState.Away : UserDayState.Active;
    }
  }
}
