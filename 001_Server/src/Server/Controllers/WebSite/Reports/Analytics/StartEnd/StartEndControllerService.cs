/*
 * Builds the start/end-of-workday report for the web site. GetAsync returns one summary model,
 * GetDetailsAsync returns per-group detail models keyed by group name, and the export method
 * streams those details as translated table rows. Each call reads a global settings snapshot and
 * turns the required presence window and expected work hours into seconds, adjusted by the day
 * start shift. It then builds a timeline filter for the ViewTimelines operation from the team and
 * users, and runs a GroupDayWorkSummaryQuery through the group day work summary report. The export
 * calls GetDetailsAsync once per team, or once with no team, then merges the results by group
 * name.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd
{
	public class StartEndControllerService
	{
		private readonly AnalyticsService _analyticsService;
		private readonly RangeServiceProvider _rangeServiceProvider;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
		private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
		private readonly TranslationService _translationService;

		public StartEndControllerService(
			AnalyticsService analyticsService,
			RangeServiceProvider rangeServiceProvider,
			GlobalAppSettings globalAppSettings,
			ControllerTimelineFilterFactory controllerTimelineFilterFactory,
			GroupDayWorkSummaryReport groupDayWorkSummaryReport,
			TranslationService translationService)
		{
			_analyticsService = analyticsService;
			_rangeServiceProvider = rangeServiceProvider;
			_globalAppSettings = globalAppSettings;
			_controllerTimelineFilterFactory = controllerTimelineFilterFactory;
			_groupDayWorkSummaryReport = groupDayWorkSummaryReport;
			_translationService = translationService;
		}

		/// <summary>
		/// Settings are read once into a snapshot, so all settings values in this response come
		/// from the same state. Required presence start and end, and expected work hours, are
		/// passed as null when their feature is disabled. groupBy is passed to the view model as
		/// its integer value.
		/// </summary>
		public async Task<StartEndViewModel> GetAsync(
			DateOnly from,
			DateOnly to,
			int? teamId,
			string[] userIds,
			GroupByUnit groupBy,
			DayOfWeek[] daysOfWeek,
			TimeOnlyHoursInterval hoursOfDay,
			CancellationToken cancellationToken)
		{
			var settingsSnapshot = _globalAppSettings.GetSnapshot();
			var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
			var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
			var dayStartShift = settingsSnapshot.GetDayStartShift();

			var requiredPresenceEnabled = workTimeRequiredPresence.Enabled;
			var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingsSnapshot);
			var expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingsSnapshot);

			// The filter is created for the ViewTimelines operation, so the query covers the
			// timelines the factory yields for that operation, team and user list.
			var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);

			// Because of the ?. operator, a null daysOfWeek stays null rather than becoming an
			// empty set.
			var query = new GroupDayWorkSummaryQuery(
				from,
				to,
				timelineFilter,
				groupBy,
				daysOfWeek?.ToHashSet(),
				hoursOfDay);

			var result = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
			
			return StartEndViewModel.CreateFromResult(
				dayStartShift,
				requiredPresenceEnabled
					? workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
					: null,
				requiredPresenceEnabled
					? workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
					: null,
				expectedWorkHours.Enabled ? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds() : null,
				(int) groupBy,
				expectedPresenceByUser,
				expectedWorkHoursByUser,
				result);
		}

		public async Task<Dictionary<string, StartEndDetailsViewModel>> GetDetailsAsync(
			DateOnly from,
			DateOnly to,
			int? teamId,
			string[] userIds,
			GroupByUnit groupBy,
			DayOfWeek[] daysOfWeek,
			TimeOnlyHoursInterval hoursOfDay,
			CancellationToken cancellationToken)
		{
			var settingsSnapshot = _globalAppSettings.GetSnapshot();
			var workTimeRequiredPresence = settingsSnapshot.GetWorkTimeRequiredPresence();
			var expectedWorkHours = settingsSnapshot.GetWorkTimeExpectedWorkHours();
			var dayStartShift = settingsSnapshot.GetDayStartShift();
			var requiredPresenceEnabled = workTimeRequiredPresence.Enabled;

			// This query is built only to collect the distinct owner user ids of the timelines for
			// the active time report group types. Those ids are handed to every detail model.
			var activeTimeReportGroupTypes = _analyticsService.GetActiveTimeReportGroupTypes();
			var commonQuery = await _analyticsService.CreateReportQueryAsync(
				activeTimeReportGroupTypes, teamId, userIds, cancellationToken);
			var timelineUserIds = commonQuery.Timelines.Select(x => x.Owner.UserId).Distinct().ToArray();

			var rangeService = _rangeServiceProvider.Create();

			var expectedPresenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingsSnapshot);
			var expectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingsSnapshot);
			// Work-free days are passed unchanged to each group's detail model.
			var workFreeDays = _globalAppSettings.GetSnapshot().GetWorkFreeDays();

			var details = new Dictionary<string, StartEndDetailsViewModel>();

			var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);

			var query = new GroupDayWorkSummaryQuery(
				from,
				to,
				timelineFilter,
				groupBy,
				daysOfWeek?.ToHashSet(),
				hoursOfDay);

			// The team check below compares GroupId as a string. For example, teamId 7 keeps only
			// keys whose GroupId is "7".
			var result = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);
			
			// do not show non-team results for GroupByUnit.Group if teamId is set
			if (groupBy == GroupByUnit.Group && teamId != null)
				result = result.Where(x => x.Key.GroupId == teamId.Value.ToString())
					.ToDictionary(x => x.Key, x => x.Value);

			// Each group's results are wrapped in a one-entry dictionary, so CreateFromResult sees
			// only that group's days. Dictionary.Add throws if two groups share the same Name.
			foreach (var (group, results) in result)
			{
				details.Add(
					group.Name,
					StartEndDetailsViewModel.CreateFromResult(
						from.ToDate(),
						to.ToDate(),
						dayStartShift,
						expectedWorkHours.Enabled
							? expectedWorkHours.Hours.ExpectedWorkHoursToSeconds()
							: null,
						daysOfWeek,
						requiredPresenceEnabled
							? workTimeRequiredPresence.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift)
							: null,
						requiredPresenceEnabled
							? workTimeRequiredPresence.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift)
							: null,
						rangeService,
						timelineUserIds,
						expectedPresenceByUser,
						expectedWorkHoursByUser,
						workFreeDays,
						new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>
						{
							{ group, results }
						})
				);
			}

			return details;
		}

        /// <summary>
        /// The first row yielded is the header; each later row holds seven values in the same
        /// column order. Because of [EnumeratorCancellation], a token supplied through
        /// WithCancellation reaches the calls below.
        /// </summary>
        public async IAsyncEnumerable<object[]> GetExportTableWithDetailsForUsersAsync(
            DateOnly from,
            DateOnly to,
            int[]? teamIds,
            string[]? userIds,
            GroupByUnit groupBy,
            DayOfWeek[]? daysOfWeek,
			TimeOnlyHoursInterval hoursOfDay,
			[EnumeratorCancellation] CancellationToken cancellationToken)
		{
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
			// Column titles come from the translation for the configured display language.
			// GetValueOrDefault yields null for any key the mapper lacks.
			var translation = await _translationService.GetTranslationWithoutInvoice(settingsSnapshot.GetDisplayLanguage(),cancellationToken);

            yield return new object[]
			{
				translation.Mapper.GetValueOrDefault("name"),
				translation.Mapper.GetValueOrDefault("date"),
				translation.Mapper.GetValueOrDefault("startTime"),
				translation.Mapper.GetValueOrDefault("endTime"),
				translation.Mapper.GetValueOrDefault("usage.active"),
				translation.Mapper.GetValueOrDefault("usage.away"),
				translation.Mapper.GetValueOrDefault("administration.worktime.title")
			};

            var details = new Dictionary<string, StartEndDetailsViewModel>();

			// A null or empty teamIds array leads to a single call with no team. With teams,
			// TryAdd keeps the first entry seen for a group name. For example, a group returned
			// for both team 1 and team 2 keeps team 1's details.
			if (teamIds is {Length: > 0})
			{
				foreach (var teamId in teamIds)
				{
					var detailsForTeam = await GetDetailsAsync(from.ToDate().ToDateOnly(),
						to.ToDate().ToDateOnly(), teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);

					foreach (var item in detailsForTeam)
						details.TryAdd(item.Key, item.Value);
				}
			}
			else
			{
				details = await GetDetailsAsync(from.ToDate().ToDateOnly(), to.ToDate().ToDateOnly(),
					null, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
			}

            // These format settings are read once, before the loop, and reused for every row.
            var displayHourFormat = settingsSnapshot.GetDisplayHourFormat();
            var displayStatisticsTimeSpanFormat = settingsSnapshot.GetDisplayStatisticsTimeSpanFormat();
            var displayDecimalSeparator = settingsSnapshot.GetDisplayDecimalSeparator();

            // The SelectMany flattens every item of every group into one row, with the group name
            // in the first column. The dictionary's own enumeration order decides the order of the
            // rows.
            foreach (var detailsItem in details.SelectMany(d => d.Value.Items, 
	            (d, n) => new {d.Key, Item = n ,}))
			{
				yield return new object[]
                {
	                detailsItem.Key,
					ServerExportHelper.GetDateString(detailsItem.Item.Date, settingsSnapshot.GetExportDateTimeFormat(), settingsSnapshot.GetDisplayDateFormat()),
					detailsItem.Item.StartTime.GetTimeOfDayString(displayHourFormat),
					detailsItem.Item.EndTime.GetTimeOfDayString(displayHourFormat),
					detailsItem.Item.AverageActiveTime.GetTimespanString(displayStatisticsTimeSpanFormat, displayDecimalSeparator),
					(detailsItem.Item.Duration - detailsItem.Item.AverageActiveTime).GetTimespanString(displayStatisticsTimeSpanFormat, displayDecimalSeparator),
					detailsItem.Item.Duration.GetTimespanString(displayStatisticsTimeSpanFormat,
						displayDecimalSeparator),
                };
			}
        }
	}
}
