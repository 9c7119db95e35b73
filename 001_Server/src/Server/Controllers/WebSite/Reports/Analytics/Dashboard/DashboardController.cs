/*
 * Serves the analytics dashboard GET endpoint. It reads one settings snapshot, works out the end
 * date for overtime from the requested range and the client's "today", and loads day-work
 * summaries grouped by user. A timeline filter built from the team and user selection is applied
 * to that query. The results, the expected hours and the required-presence window are passed to
 * DashboardViewModel.CreateFromResult, which builds the response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

public class UserNoOfDays
{
    public string Name { get; set; }
    public int NoOfDays { get; set; }
}

public class TopAchiever
{
    public string Name { get; set; }
    public long? Value { get; set; }
}

[Route("ui-api/analytics/dashboard")]
public class DashboardController : Controller
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly IUserDatabase _userDatabase;

    public DashboardController(RangeServiceProvider rangeServiceProvider, GlobalAppSettings globalAppSettings, ControllerTimelineFilterFactory controllerTimelineFilterFactory, DayWorkSummaryReader dayWorkSummaryReader, IUserDatabase userDatabase)
    {
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _userDatabase = userDatabase;
    }

    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(string from, string to, int? teamId, string[] userIds, string today, CancellationToken cancellationToken)
    {
        // Taking a single snapshot keeps every setting read during this request consistent.
        var settings = _globalAppSettings.GetSnapshot();
        var fromDate = from.ToDate().ToDateOnly();
        // This "toDate" comes from the client's today parameter; the requested "to" is used only
        // by the overtime helper, which returns the actual end date and whether the range is the
        // current month.
        var toDate = today.ToDate().ToDateOnly();
        var (toDateOnly, isCurrentMonth) =
            CalculateOvertimeHelper.CalculateToDateRangeForOvertime(
                fromDate, to.ToDate().ToDateOnly(), toDate);

        var customWorkTimeSettings = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settings);
        var rangeService = _rangeServiceProvider.Create();

        var requiredPresenceSettings = settings.GetWorkTimeRequiredPresence();
        var expectedWorkHoursSettings = settings.GetWorkTimeExpectedWorkHours();

        var dayStartShift = settings.GetDayStartShift();

        var usersArray = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws on duplicate UserIds; the lookup in the dictionary built below
        // throws if a summary key has no matching user.
        var users = usersArray.ToDictionary(u => u.UserId);

        // The with expression copies the group-by-user query, which skips absent users, and
        // replaces only its Filter. That filter is built for Operation.ViewTimelines from teamId
        // and userIds.
        var query = DayWorkSummaryQuery.GroupByUser(fromDate, toDateOnly, ignoreAbsentUsers: true) with
        {
            Filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken).ConfigureAwait(false)
        };

        var result = await _dayWorkSummaryReader.GetAsync(query, cancellationToken).ConfigureAwait(false);
        var dayWorkSummaryByUser = result
            .ToDictionary(kv => users[kv.Key], kv => kv.Value);

        // Three dates are passed in order: the range start, the overtime end date and today.
        // Expected hours are passed only when that setting is enabled, and null otherwise. The
        // presence start and end are turned into seconds adjusted by the day start shift, then
        // into ints.
        return DashboardViewModel.CreateFromResult(
            fromDate.ToDate(),
            toDateOnly.ToDate(), 
            toDate, 
            dayWorkSummaryByUser, 
            expectedWorkHoursSettings.Enabled ? expectedWorkHoursSettings.Hours : null,
            Convert.ToInt32(
                requiredPresenceSettings.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
            ),
            Convert.ToInt32(
                requiredPresenceSettings.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
            ), 
            dayStartShift,
            rangeService,
            customWorkTimeSettings, 
            isCurrentMonth
        );
    }
}
