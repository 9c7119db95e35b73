/*
 * Serves the analytics dashboard through one authorized GET. It reads global settings, parses the
 * requested range and the client's "today", sums daily work per user over a filtered set of
 * timelines, and passes everything to DashboardViewModel.CreateFromResult. The query's end date
 * comes from CalculateOvertimeHelper, not straight from "to". Users are loaded before the
 * summaries so the per-user results can be keyed by user objects.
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
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RequiredPresenceSettings = Oblatix.ManicTime.Server.Settings.RequiredPresenceSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard
{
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
        [HttpGet]
        [Route("")]
        public async Task<object> Get(string from, string to, int? teamId, string[] userIds, string today, CancellationToken cancellationToken)
        {
            // One snapshot serves every setting read below, so expected presence, required
            // presence, work hours and day start shift all come from the same state even if
            // settings change during the request.
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            
            var fromDate = from.ToDate().ToDateOnly();
            // Despite its name, toDate holds the parsed "today" value, not "to", and is passed on
            // as the view model's today.
            var toDate = today.ToDate().ToDateOnly();
            // The returned date, not the parsed "to", ends both the summary query and the view
            // model range, and the timestamp is passed through unchanged.
            var (dateOnly, toTimestampLimitingByToday) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(fromDate, to.ToDate().ToDateOnly(), toDate);
            var expectedPresenceByUser = settingsSnapshot.GetExpectedPresenceByUser();
            
            var rangeService = _rangeServiceProvider.Create();
            var workTimeSettingsRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
            
            var workTimeExpectedWorkHoursSettings = settingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShift = settingsSnapshot.GetDayStartShift();
            
            var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);
            // The with expression copies the query record and replaces only its Filter, which is
            // built for the ViewTimelines operation from the team and user ids.
            var query = DayWorkSummaryQuery.GroupByUser(fromDate, dateOnly, null, true) with
            {
                Filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken).ConfigureAwait(false)
            };
            var resultPerUserId = await _dayWorkSummaryReader.GetAsync<int>(query, cancellationToken).ConfigureAwait(false);
            // Each summary key must exist in the user dictionary, so an id that GetAllUsersAsync
            // did not return throws KeyNotFoundException here.
            var resultPerUser = resultPerUserId.ToDictionary(a => users[a.Key], a => a.Value);
            
            // Expected hours are passed as null when that setting is disabled. The required
            // presence start and end are turned into seconds shifted by the day start shift, then
            // converted to int.
            return DashboardViewModel.CreateFromResult(fromDate.ToDate(), dateOnly.ToDate(), toDate, resultPerUser, (double?)(workTimeExpectedWorkHoursSettings.Enabled ? workTimeExpectedWorkHoursSettings.Hours : null), Convert.ToInt32(workTimeSettingsRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)), Convert.ToInt32(workTimeSettingsRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)), dayStartShift, rangeService, expectedPresenceByUser, toTimestampLimitingByToday);
        }
    }
}
