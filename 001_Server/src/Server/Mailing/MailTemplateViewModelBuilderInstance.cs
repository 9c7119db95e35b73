/*
 * Builds the view model for a periodic summary e-mail that compares a current reporting period
 * with the one before it. BuildAsync works out both periods from the report type and loads one
 * dashboard summary per period through GetDashboardViewModelAsync. It then hands that pair to
 * table builders, and each one turns a metric into formatted current, previous and trend cells
 * with links back to the web analytics pages. Top applications, tags and categories for the
 * current period come separately from report services. Settings come from one app-settings
 * snapshot and text from one Translation instance. The optional team id narrows the non-tenant
 * dashboard query, the top-list queries and every analytics link.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Timelines.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>
    /// Holds the settings for one mail (report type, team, subject template) together with its
    /// service dependencies, so each instance produces models for that one configuration. GetUrl,
    /// GetSubjectAsync and BuildAsync all treat a team id of null or 0 as no team.
    /// </summary>
    public class MailTemplateViewModelBuilderInstance
    {
        private readonly TopGroupsReportService _topGroupsReportService;
        private readonly AnalyticsService _analyticsService;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly TeamDatabase _teamDatabase;
        private readonly TagReports _tagReports;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly Translation _translation;
        /// <summary>
        /// Selects the period length through MailPeriod, the period wording in GetPeriodName, the
        /// date-range style of the subject and the tag totalling mode in GetTopTagsAsync.
        /// </summary>
        private readonly MailReportType _reportType;
        private readonly int? _teamId;
        /// <summary>
        /// May contain the placeholders [team] and [range], which GetSubjectAsync and GetTitle
        /// replace.
        /// </summary>
        private readonly string _subjectTemplate;
        private readonly DayWorkSummaryReader _dayWorkSummaryReader;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ITenantAccessor _tenantAccessor;
        private readonly TimelineFilterFuncFactory _timelineFilterFactory;
        /// <summary>
        /// Used for the from, to and dayDate query parameters and for the date strings passed to
        /// the category report.
        /// </summary>
        private readonly string _dateFormat;
        /// <summary>
        /// Fixed once per instance and sent as dayDate in every link, while the dashboards read
        /// today from the time zone again on each call.
        /// </summary>
        private readonly DateOnly _today;

        public MailTemplateViewModelBuilderInstance(TopGroupsReportService topGroupsReportService,
            AnalyticsService analyticsService,
            RangeServiceProvider rangeServiceProvider,
            TeamDatabase teamDatabase,
            TagReports tagReports,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            Translation translation,
            MailReportType reportType,
            int? teamId,
            string subjectTemplate,
            DayWorkSummaryReader dayWorkSummaryReader,
            IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings,
            ITenantAccessor tenantAccessor,
            TimelineFilterFuncFactory timelineFilterFactory)
        {
            _topGroupsReportService = topGroupsReportService;
            _analyticsService = analyticsService;
            _rangeServiceProvider = rangeServiceProvider;
            _teamDatabase = teamDatabase;
            _tagReports = tagReports;
            _appSettingsSnapshot = appSettingsSnapshot;
            _translation = translation;
            _reportType = reportType;
            _teamId = teamId;
            _subjectTemplate = subjectTemplate;
            _dayWorkSummaryReader = dayWorkSummaryReader;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _tenantAccessor = tenantAccessor;
            _timelineFilterFactory = timelineFilterFactory;
            // Month and day are written without leading zeros and the year with four digits.
            // Changing the format changes both the links and the from/to strings given to
            // GetCategoriesReportAsync.
            _dateFormat = "M-d-yyyy";
            // Uses the configured time zone, or the local one when none is set. Because it is
            // computed here, an instance created before midnight keeps the earlier date in its
            // links.
            _today = _appSettingsSnapshot.GetTimeZoneInfoOrLocal().Today();
        }

        /// <summary>
        /// Produces the complete model for one mail. currentDate and forceCurrentPeriod go straight
        /// into MailPeriod, which decides the current and previous ranges, and every table and top
        /// list below is derived from those two ranges. The token is passed on to the dashboard,
        /// subject and top-list queries.
        /// </summary>
        public async Task<MailTemplateViewModel> BuildAsync(DateTime currentDate,
                                                            bool forceCurrentPeriod,
                                                            CancellationToken cancellationToken)
        {
            // One RangeService is created per build and shared by both dashboard computations, so
            // current and previous figures use the same instance.
            var rangeService = _rangeServiceProvider.Create();

            // MailPeriod receives the configured first day of week as well. Current and Previous
            // are the (start, end) pairs that every builder and link below works from.
            var mailPeriod = new MailPeriod(_reportType, currentDate, _appSettingsSnapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
            var currDashbrd = await GetDashboardViewModelAsync(mailPeriod.Current, _teamId, rangeService, cancellationToken).ConfigureAwait(false);
            // The two dashboards are awaited one after the other. The previous one feeds only the
            // comparison and trend columns.
            var prevDashbrd = await GetDashboardViewModelAsync(mailPeriod.Previous, _teamId, rangeService, cancellationToken).ConfigureAwait(false);

            // The mail counts as multi-user when either period saw more than one user, so a team
            // that shrank to one person still gets the per-user output. This flag controls the top
            // achievers table and the per-user details in the alerts table.
            var multipleUsers = currDashbrd.NoOfAllUsers > 1 || prevDashbrd.NoOfAllUsers > 1;

            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();

            // Title and Subject are both filled by separate calls to GetSubjectAsync, each of
            // which looks up the team name when a team is set. The weekend, work-free and total
            // day counts come from the current dashboard only.
            var model = new MailTemplateViewModel
            {
                ServerUrl = serverUrl,
                DashboardUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
                Title = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
                Subject = await GetSubjectAsync(mailPeriod, cancellationToken).ConfigureAwait(false),
                WeekendDays = currDashbrd.WeekendDays.Length,
                WorkFreeDays = currDashbrd.WorkFreeDays.Length,
                WorkTotalDays = currDashbrd.WorkTotalDays.Length,
                Period = GetPeriodName(mailPeriod),
                Translation = _translation
            };

            // The team subtitle is added only for a real team id. Null and 0 both mean no team
            // here, as they do in GetUrl and GetSubjectAsync.
            if (_teamId.HasValue && _teamId != 0)
            {
                model.Subtitle = await GetSubtitleAsync(_teamId.Value, CancellationToken.None).ConfigureAwait(false);
            }

            // These three tables are added unconditionally. Their Order values are 1 for
            // attendance, 2 for work time and 4 for the average workday.
            List<MailTemplateTableViewModel> tables = new List<MailTemplateTableViewModel>
            {
                GetAttendanceDetailsTable(mailPeriod, currDashbrd, prevDashbrd),
                GetWorktimeDetailsTable(mailPeriod, currDashbrd, prevDashbrd),
                GetAverageWorkdayTable(mailPeriod, currDashbrd, prevDashbrd)
            };
            if (multipleUsers)
            {
                tables.Add(GetTopAchieversTable(mailPeriod, currDashbrd, prevDashbrd));
            }
            // The alerts table needs at least one of the two settings. Each enabled setting
            // contributes its own rows inside GetWorktimeAlertsTable.
            if (_appSettingsSnapshot.GetWorkTimeRequiredPresence().Enabled || _appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
            {
                tables.Add(GetWorktimeAlertsTable(mailPeriod, currDashbrd, prevDashbrd, multipleUsers));
            }

            // Display order comes from the Order values, not the order in which tables were added:
            // attendance (1), work time (2), alerts (3), average workday (4), top achievers (5).
            model.Tables = tables.OrderBy(x => x.Order).ToArray();

            // Three top lists, all for the current period only. Applications and categories are
            // capped at 10 by their queries, while tags are cut to 10 in GetTopTagsAsync after
            // grouping.
            model.Groups = new MailTemplateGroupViewModel[]
            {
                new MailTemplateGroupViewModel
                {
                    // Applications and browser tabs are requested in one call, so they share a
                    // single ranked list of at most 10 items.
                    Url = GetApplicationsUrl(mailPeriod.Current, serverUrl),
                    Name = _translation.Mapper.GetValueOrDefault("groups.tracked.title"),
                    Items = await GetTopGroupsAsync(new ReportGroupType[] { ReportGroupType.TrackedApplicationName, ReportGroupType.TrackedBrowserTab },
                                                    new Date(mailPeriod.Current.currentStart),
                                                    new Date(mailPeriod.Current.currentEnd),
                                                    null,
                                                    10,
                                                    null,
                                                    null,
                                                    cancellationToken).ConfigureAwait(false),
                },
                new MailTemplateGroupViewModel
                {
                    Url = GetTagsUrl(mailPeriod.Current, serverUrl),
                    Name = _translation.Mapper.GetValueOrDefault("ManicTime/Tags"),
                    Items = await GetTopTagsAsync(mailPeriod.Current, cancellationToken).ConfigureAwait(false),
                },
                new MailTemplateGroupViewModel
                {
                    Url = GetCategoriesUrl(mailPeriod.Current, serverUrl),
                    Name = _translation.Mapper.GetValueOrDefault("groups.categories.title"),
                    Items = await GetTopCategoriesAsync(mailPeriod.Current.currentStart.ToString(_dateFormat),
                                                        mailPeriod.Current.currentEnd.ToString(_dateFormat),
                                                        null,
                                                        10,
                                                        null,
                                                        null,
                                                        cancellationToken).ConfigureAwait(false),
                }
            };

            return model;
        }

        /// <summary>
        /// Formats an optional number with a fixed count of decimals and the configured decimal
        /// separator. A null input gives null, so missing dashboard values, and differences that
        /// involve a missing value, stay null.
        /// </summary>
        private string FormatDouble(double? value,
                                    string decimalSeparator,
                                    bool displaySign = false,
                                    string unit = null,
                                    int decimalPlaces = 1)
        {
            if (!value.HasValue)
            {
                return null;
            }

            // Only the decimal separator is set. A freshly created NumberFormatInfo otherwise
            // keeps culture-independent defaults, including the minus sign.
            var nfi = new System.Globalization.NumberFormatInfo
            {
                NumberDecimalSeparator = decimalSeparator
            };

            // The pattern is "0." followed by decimalPlaces zeros. With a comma separator, 12.34
            // becomes 12,3 with one place and 12,34 with two.
            string result = value.Value.ToString("0." + new string('0', decimalPlaces), nfi);

            // Only positive values get an explicit plus. Negatives already carry a minus from
            // ToString and zero stays unsigned, so a trend of 2.5 reads +2.5 and one of -2.5 reads
            // -2.5.
            if (displaySign && value.Value > 0)
            {
                result = "+" + result;
            }
            // The unit is appended without a space, as in 10.0% or 1.50h.
            if (!string.IsNullOrEmpty(unit))
            {
                result += unit;
            }

            return result;
        }

        /// <summary>
        /// Turns a number of seconds into either decimal hours or hours:minutes.
        /// forceNonDecimalFormat overrides the display setting; the average-workday table sets it
        /// for all of its duration cells.
        /// </summary>
        private string FormatDuration(long? valueInSeconds,
                                      string decimalSeparator,
                                      bool useDecimalHourFormat,
                                      bool displaySign = false,
                                      bool forceNonDecimalFormat = false)
        {
            if (!valueInSeconds.HasValue)
            {
                return null;
            }

            TimeSpan timeSpan = TimeSpan.FromSeconds(valueInSeconds.Value);

            // Decimal mode goes through FormatDouble with two places and the unit h. For example,
            // 5400 seconds is 1.5 hours and prints as 1.50h, or +1.50h when displaySign is set.
            if (useDecimalHourFormat && !forceNonDecimalFormat)
            {
                return FormatDouble(timeSpan.TotalHours, decimalSeparator, displaySign, "h", decimalPlaces: 2);
            }

            // Both parts are taken as absolute values because the sign is added separately below.
            // For -5400 seconds, TotalHours is -1.5 (truncated to -1) and Minutes is -30, which
            // gives 1:30 before any sign is added.
            var minutes = Math.Abs(timeSpan.Minutes);
            // Hours are the truncated total rather than the 0-23 component, so durations past a
            // day keep counting: 90000 seconds prints as 25:00. Leftover seconds are dropped, not
            // rounded, so 5459 seconds prints as 1:30.
            var time = $"{Math.Abs((int)timeSpan.TotalHours)}:{minutes.ToString("D2")}";

            if (displaySign)
            {
                // The minus has to be added back here because the absolute values above removed
                // it. Zero gets no sign, so -5400 prints as -1:30 and 5400 as +1:30.
                time = valueInSeconds.Value > 0 ? "+" + time : valueInSeconds.Value < 0 ? "-" + time : time;
            }

            return time;
        }

        /// <summary>
        /// Formats a time of day given as seconds from midnight. In 24-hour mode the TimeSpan's
        /// hour and minute components are used, so 50400 seconds prints as 14:00, and a value of a
        /// day or more shows only the part past whole days.
        /// </summary>
        private string FormatTime(long? valueInSeconds, bool hourFormat24)
        {
            if (!valueInSeconds.HasValue)
            {
                return null;
            }

            var timeSpan = TimeSpan.FromSeconds(valueInSeconds.Value);
            // The 12-hour branch places the span on the first day of DateTime's range and formats
            // it with invariant AM/PM text, so 50400 prints as 2:00 PM. It needs a non-negative
            // value, because DateTime rejects negative ticks.
            return hourFormat24
                ? timeSpan.ToString(@"hh\:mm")
                : new DateTime(timeSpan.Ticks).ToString("h:mm tt", System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Builds the per-user detail lines for the alert rows. Users are sorted by day count in
        /// descending order, the first five are listed by name, and the rest are folded into one
        /// summary line. An empty input gives an empty array.
        /// </summary>
        private string[] FormatUserNoOfDays(UserNoOfDays[] userNoOfDays)
        {
            int take = 5;
            // The sort is stable, so users with equal counts keep their input order. For example,
            // with counts 6, 5, 4, 3, 3, 2 and 1, the two 3s stay in the order they arrived.
            var list = userNoOfDays.OrderByDescending(x => x.NoOfDays).ToArray();
            var formatedList = list.Take(take).Select(x => $"{x.Name} ({FormatDays(x.NoOfDays, useAbbreviation: true)})").ToList();
            if (userNoOfDays.Length > take)
            {
                // Continuing that example, the summary line reads 2, the translated other-users
                // text, and (3d), because the two remaining users have 2 and 1 days.
                formatedList.Add($"{list.Skip(take).Count()} {_translation.Mapper.GetValueOrDefault("emailMessage.otherUsers")} ({FormatDays(list.Skip(take).Sum(x => x.NoOfDays), useAbbreviation: true)})");
            }
            return formatedList.ToArray();
        }

        /// <summary>
        /// Builds a link into the private analytics pages with the same query shape for every page:
        /// groupBy=2, from and to taken from the range, dayDate set to this instance's today, and
        /// teamId only for a real team. A trailing slash on the server URL is trimmed so that the
        /// path joins with a single slash.
        /// </summary>
        private string GetUrl(string url, (DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return $"{serverUrl.TrimEnd('/')}/private{url}?groupBy=2&from={range.currentStart.ToString(_dateFormat)}&to={range.currentEnd.ToString(_dateFormat)}&dayDate={_today.ToString(_dateFormat)}{(_teamId == null || _teamId == 0 ? "" : $"&teamId={_teamId}")}";
        }
        /// <summary>
        /// The wrappers below differ only in their path. The attendance, overtime, start/end, usage
        /// and total-hours links receive both the current and the previous range from table rows,
        /// while the dashboard, categories, applications and tags links are built for the current
        /// range only.
        /// </summary>
        private string GetAttendanceUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/attendance", range, serverUrl);
        }

        private string GetOvertimeUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/overtime", range, serverUrl);
        }

        private string GetStartEndUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/startEnd", range, serverUrl);
        }

        private string GetDashboardUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/dashboard", range, serverUrl);
        }

        private string GetUsageUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/usage", range, serverUrl);
        }

        private string GetCategoriesUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/groups/categories", range, serverUrl);
        }

        private string GetApplicationsUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/groups/applications", range, serverUrl);
        }

        private string GetTagsUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/drill-down-tags", range, serverUrl);
        }

        private string GetTotalHoursUrl((DateTime currentStart, DateTime currentEnd) range, string serverUrl)
        {
            return GetUrl("/analytics/totalHours", range, serverUrl);
        }

        /// <summary>
        /// Formats a day count either with a compact d suffix or with the translated day and days
        /// words, which are preceded by a space. The abbreviation uses d for both singular and
        /// plural.
        /// </summary>
        private string FormatDays(int? number, bool displaySign = false, bool useAbbreviation = false)
        {
            var suffixes = useAbbreviation ? new[] { "d", "d" } : new[] { " " + _translation.Mapper.GetValueOrDefault("day"), " " + _translation.Mapper.GetValueOrDefault("days") };

            if (!number.HasValue)
            {
                return null;
            }

            // Singular applies when the absolute value is 1, so -1 gives -1 day and 0 gives 0
            // days. A negative number keeps its own minus from the interpolation.
            string result = Math.Abs(number.Value) == 1
                ? $"{number}{suffixes[0]}"
                : $"{number}{suffixes[1]}";

            // A plus is added only for positive values and only when requested, as in +2d for a
            // trend of two more days.
            if (displaySign && number.Value > 0)
            {
                result = "+" + result;
            }

            return result;
        }

        /// <summary>
        /// Counts users using translated lowercase words. Exactly 1 is singular, and any other
        /// value, including 0, is plural. A null input gives null, which callers that wrap the
        /// result in parentheses turn into empty parentheses.
        /// </summary>
        private string FormatUser(int? number)
        {
            if (!number.HasValue)
            {
                return null;
            }

            if (number == 1)
            {
                return "1 " + _translation.Mapper.GetValueOrDefault("userLowercase");
            }
            return $"{number} " + _translation.Mapper.GetValueOrDefault("usersLowercase");
        }

        /// <summary>
        /// Maps the report type to the three period phrases attached to the model and to every
        /// table. Any type other than annual, monthly or weekly falls back to the untranslated
        /// literal Period for all three phrases.
        /// </summary>
        private MailTemplatePeriodText GetPeriodName(MailPeriod period)
        {
            switch (period.ReportType)
            {
                case MailReportType.Annual:
                    return new MailTemplatePeriodText
                    {
                        InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisYear"),
                        ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisYear"),
                        PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousYear")
                    };
                case MailReportType.Monthly:
                    return new MailTemplatePeriodText
                    {
                        InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisMonth"),
                        ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisMonth"),
                        PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousMonth")
                    };
                case MailReportType.Weekly:
                    return new MailTemplatePeriodText
                    {
                        InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisWeek"),
                        ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisWeek"),
                        PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousWeek")
                    };
                default:
                    return new MailTemplatePeriodText
                    {
                        InThisPeriod = "Period",
                        ThisPeriod = "Period",
                        PreviousPeriod = "Period"
                    };
            }
        }

        /// <summary>
        /// Prefixes the team name with the translated team label and a colon.
        /// </summary>
        private async Task<string> GetSubtitleAsync(int teamId, CancellationToken cancellationToken)
        {
            string teamName = await GetTeamNameAsync(teamId, cancellationToken).ConfigureAwait(false);
            return _translation.Mapper.GetValueOrDefault("links.team") + ": " + teamName;
        }

        private async Task<string> GetTeamNameAsync(int teamId, CancellationToken cancellationToken)
        {
            // The team's Name is read straight from the result, so the id is expected to resolve
            // to an existing team.
            Team team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);
            return team.Name;
        }

        /// <summary>
        /// Builds the subject from the template. With a real team, [team] is first replaced by the
        /// team name and GetTitle then replaces [range]. Without a team, [team] is left exactly as
        /// written in the template.
        /// </summary>
        private async Task<string> GetSubjectAsync(MailPeriod period, CancellationToken cancellationToken)
        {
            var title = _teamId == null || _teamId == 0
                  ? GetTitle(period, _subjectTemplate)
                  : GetTitle(period, _subjectTemplate.Replace("[team]", await GetTeamNameAsync(_teamId.Value, cancellationToken).ConfigureAwait(false)));
            // The upper bound is Min(Length, 512), so the range never runs past the string: a
            // 600-character subject keeps its first 512 characters, and shorter or empty titles
            // pass through unchanged.
            return title[0..Math.Min(title.Length, 512)];
        }

        /// <summary>
        /// Formats the current period's start and end dates as one range string in the style chosen
        /// for the report type. String.Replace then substitutes that string for every occurrence of
        /// [range].
        /// </summary>
        private string GetTitle(MailPeriod period, string subjectTemplate)
        {
            string range = DateRangeHelper.Format(period.ReportType.ToMailingDateRangeType(), new Interval<DateOnly>(DateOnly.FromDateTime(period.Current.currentStart), DateOnly.FromDateTime(period.Current.currentEnd)), _translation);
            return subjectTemplate.Replace("[range]", range);
        }

        /// <summary>
        /// Fetches ranked categories for string-formatted dates and the instance's team, then wraps
        /// each item with the display decimal separator. A null report result becomes an empty
        /// array, so the group never receives a null item list.
        /// </summary>
        private async Task<MailTemplateGroupItemViewModel[]> GetTopCategoriesAsync(string from,
                                                                                   string to,
                                                                                   string[] userIds,
                                                                                   int maxResultCount,
                                                                                   string daysOfWeek,
                                                                                   string hoursOfDay,
                                                                                   CancellationToken cancellationToken)
        {
            var result = await _topGroupsReportService.GetCategoriesReportAsync(from, to, _teamId, userIds, maxResultCount, daysOfWeek, hoursOfDay, cancellationToken).ConfigureAwait(false);

            return result?.Select(gi => new MailTemplateGroupItemViewModel(gi, _appSettingsSnapshot.GetDisplayDecimalSeparator()))
                          .ToArray() ?? Array.Empty<MailTemplateGroupItemViewModel>();
        }

        /// <summary>
        /// Has the same shape as the category lookup, but takes Date values and a set of group
        /// types. The day-of-week and hour-of-day strings are parsed by AnalyticsService's static
        /// helpers before the query runs.
        /// </summary>
        private async Task<MailTemplateGroupItemViewModel[]> GetTopGroupsAsync(ReportGroupType[] types,
                                                                               Date from,
                                                                               Date to,
                                                                               string[] userIds,
                                                                               int maxResultCount,
                                                                               string daysOfWeek,
                                                                               string hoursOfDay,
                                                                               CancellationToken cancellationToken)
        {
            var result = await _topGroupsReportService.GetReportAsync(
                types,
                _teamId,
                userIds,
                from,
                to,
                AnalyticsService.ParseDaysOfWeek(daysOfWeek),
                AnalyticsService.ParseHoursOfDay(hoursOfDay),
                0,
                maxResultCount,
                null,
                cancellationToken).ConfigureAwait(false);

            return result?.Select(gi => new MailTemplateGroupItemViewModel(gi, _appSettingsSnapshot.GetDisplayDecimalSeparator()))
                          .ToArray() ?? Array.Empty<MailTemplateGroupItemViewModel>();
        }

        /// <summary>
        /// Loads per-user daily work summaries for one range and turns them into a
        /// DashboardViewModel. Which users are covered and how timelines are filtered depends on
        /// multitenancy. A tenant sees only timelines owned by its user; otherwise the filter
        /// covers the requested team or every known user. Work-time settings are read again on each
        /// call.
        /// </summary>
        private async Task<DashboardViewModel> GetDashboardViewModelAsync(
            (DateTime currentStart, DateTime currentEnd) range,
            int? teamId,
            RangeService rangeService,
            CancellationToken cancellationToken)
        {
            var required = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
            var expectedHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
            var expectedPresenceByUser = _appSettingsSnapshot.GetExpectedPresenceByUser();
            var timezone = _appSettingsSnapshot.GetTimeZoneInfoOrLocal();

            // The query groups by user id and covers whole days from the start date to the end
            // date, so any time of day in the range is dropped. Its Filter starts as null, and
            // each branch below replaces it through a with-expression copy.
            DayWorkSummaryQuery<int> query = DayWorkSummaryQuery.GroupByUser(
                DateOnly.FromDateTime(range.currentStart.Date),
                DateOnly.FromDateTime(range.currentEnd.Date),
                filter: null,
                isMailing: true);

            Dictionary<ServerUser, DayWorkSummary[]> result;
            Dictionary<int, ServerUser> allUsers;

            if (_multitenancySettings.Enabled)
            {
                // Multitenant mode needs a tenant user id. Without one, no data is read and the
                // build fails with InvalidOperationException.
                if (!_tenantAccessor.Tenant.UserId.HasValue)
                {
                    throw new InvalidOperationException("Tenant not set");
                }

                // Only users matching the tenant's user id are loaded. The summary keys mapped
                // further down must therefore belong to this result.
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(_tenantAccessor.Tenant.UserId.Value), cancellationToken).ConfigureAwait(false);
                allUsers = users.ToDictionary(u => u.UserId);

                // The filter reads the tenant's user id whenever it is evaluated and compares it
                // with each timeline's owner id. The team id plays no part in this branch.
                query = query with
                {
                    Filter = t => _tenantAccessor.Tenant.UserId == t.OwnerId
                };
            }
            else
            {
                ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                allUsers = users.ToDictionary(u => u.UserId);
                // With a team id the set holds a single team-based filter. Without one it holds
                // one filter per known user id.
                var tls = new HashSet<TimelineFilter>();
                if (teamId.HasValue)
                {
                    tls.Add(new TimelineFilter(teamId.Value, null, null));
                }
                else
                {
                    tls.AddRange(allUsers.Keys.Select(userId => new TimelineFilter(null, userId, null)));
                }
                // The factory turns the set of timeline filters into the predicate stored on the
                // query.
                var filter = await _timelineFilterFactory.CreateForTimelineFiltersAsync(tls, cancellationToken).ConfigureAwait(false);

                query = query with
                {
                    Filter = filter
                };
            }

            Dictionary<int, DayWorkSummary[]> dbresult = await _dayWorkSummaryReader.GetAsync<int>(
                query,
                cancellationToken).ConfigureAwait(false);

            // Summary keys are user ids, and each must be present in allUsers, because the
            // dictionary indexer throws KeyNotFoundException for an unknown id.
            result = dbresult.ToDictionary(kv => allUsers[kv.Key], kv => kv.Value);

            // Expected hours are passed only when that setting is enabled, otherwise null. The
            // required-presence start and end are converted to seconds adjusted by the day-start
            // shift whether or not required presence is enabled, and the shift itself is also
            // passed to the view model.
            return DashboardViewModel.CreateFromResult(
                SharedDateTimeHelper.ToDate(range.currentStart),
                SharedDateTimeHelper.ToDate(range.currentEnd),
                timezone.Today(),
                result,
                expectedHours.Enabled ? expectedHours.Hours : null,
                workTimeStart: required.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                workTimeEnd: required.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
                dayStartShift,
                rangeService,
                expectedPresenceByUser,
                rangeIsToday: false);
        }

        /// <summary>
        /// Ranks top-level tags in a range by total time. Each report row is a tag combination
        /// whose first single tag is treated as its top tag; rows sharing a top tag, ignoring case,
        /// are summed, and the ten largest sums are returned. For example, rows starting with Work
        /// (3600 s), work (1800 s) and Home (1800 s) give a total of 7200 s, with Work at 5400 s
        /// (75%) and Home at 1800 s (25%).
        /// </summary>
        private async Task<MailTemplateGroupItemViewModel[]> GetTopTagsAsync((DateTime currentStart, DateTime currentEnd) dateRange, CancellationToken cancellationToken)
        {
            // Monthly mails use TagReportTotalBy.Day. Weekly mails, and every other report type
            // including annual, use TagReportTotalBy.Monday.
            TagReportTotalBy tagReportTotalBy = _reportType == MailReportType.Weekly ? TagReportTotalBy.Monday : (
                                    _reportType == MailReportType.Monthly ? TagReportTotalBy.Day :
                                    TagReportTotalBy.Monday
                                );

            // The tag filter is built for the instance's team with isMailing set to false, whereas
            // the dashboard query is built with isMailing set to true.
            var filter = await _analyticsService.CreateReportQueryAsync(ReportGroupType.TrackedTag, _teamId, null, cancellationToken, isMailing: false).ConfigureAwait(false);

            var tagsResult = await _tagReports.GetAsync(new GetTagsQuery(dateRange.currentStart.ToDate(), dateRange.currentEnd.ToDate(), null, null, null, tagReportTotalBy, null, filter), cancellationToken).ConfigureAwait(false);

            // With no rows there are no tags, so an empty array is returned rather than null.
            if (tagsResult.Rows.Length == 0)
            {
                return Array.Empty<MailTemplateGroupItemViewModel>();
            }

            // The overall total is the sum of the first column of every TotalSeconds row, and
            // those rows match Rows by index. Percentages are shares of this total, so the ten
            // tags shown can add up to less than 100.
            var total = tagsResult.TotalSeconds.Sum(d => d[0]);
            // Grouping ignores case, and each group shows the spelling from the first row seen in
            // it.
            return tagsResult.Rows.Select((r, i) => new { TopTag = r.Key.GetAllSingleTagsInSingleCasingFromTagCombination()[0], Duration = tagsResult.TotalSeconds[i][0] })
                .GroupBy(g => g.TopTag, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Sum(d => d.Duration))
                .Select(g =>
                {
                    long durationTotal = g.Sum(d => d.Duration);
                    // Convert.ToInt32 rounds to the nearest whole percent and sends ties to the
                    // even number, so 62.5% shows as 62 and 63.5% as 64.
                    return new MailTemplateGroupItemViewModel
                    {
                        DisplayName = g.Key,
                        Percentage = Convert.ToInt32((double)durationTotal / total * 100),
                        DisplayValue = FormatDuration(durationTotal, _appSettingsSnapshot.GetDisplayDecimalSeparator(), _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal)
                    };
                })
                .Take(10)
                .ToArray();
        }

        /// <summary>
        /// Builds the attendance table (Order 1): share of workdays worked, workdays worked and
        /// workdays absent, each for both periods with a trend. A null PercentWorkdaysWorked marks
        /// a period without data, which blanks that period's day cells and drops the trend. For
        /// absent days, TrendOk is set only when the count did not rise.
        /// </summary>
        private MailTemplateTableViewModel GetAttendanceDetailsTable(MailPeriod mailPeriod,
                                                                     DashboardViewModel currDashbrd,
                                                                     DashboardViewModel prevDashbrd)
        {
            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            return new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("attendance.title"),
                TitleUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                Period = GetPeriodName(mailPeriod),
                Order = 1,
                Rows = new MailTemplateTableRowViewModel[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // This percentage row needs no explicit guard, because FormatDouble
                        // returns null for null and the lifted subtraction is null when either
                        // side is null. For example, 80.0 now against 75.0 before gives a trend of
                        // +5.0%. TrendOk compares a nullable value, which gives false when either
                        // side is null.
                        Title = _translation.Mapper.GetValueOrDefault("attendance.userAttendance"),
                        Current = FormatDouble(currDashbrd.PercentWorkdaysWorked, decimalSeparator, false, "%", decimalPlaces: 1),
                        CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                        Previous = FormatDouble(prevDashbrd.PercentWorkdaysWorked, decimalSeparator, false, "%", decimalPlaces: 1),
                        PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                        Trend = FormatDouble(currDashbrd.PercentWorkdaysWorked - prevDashbrd.PercentWorkdaysWorked, decimalSeparator, true, "%", decimalPlaces: 1),
                        TrendOk = currDashbrd.PercentWorkdaysWorked - prevDashbrd.PercentWorkdaysWorked >= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title =  _translation.Mapper.GetValueOrDefault("attendance.totalWorkdays"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkDaysWorked, useAbbreviation: true),
                        CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfWorkDaysWorked, useAbbreviation: true),
                        PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDays(currDashbrd.NoOfWorkDaysWorked - prevDashbrd.NoOfWorkDaysWorked, displaySign: true, useAbbreviation: true)
                            : null,
                        TrendOk = currDashbrd.NoOfWorkDaysWorked - prevDashbrd.NoOfWorkDaysWorked >= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title =  _translation.Mapper.GetValueOrDefault("attendance.absentWorkdays"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkDaysNotWorked, useAbbreviation: true),
                        CurrentUrl = GetAttendanceUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfWorkDaysNotWorked, useAbbreviation: true),
                        PreviousUrl = GetAttendanceUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDays(currDashbrd.NoOfWorkDaysNotWorked - prevDashbrd.NoOfWorkDaysNotWorked, displaySign: true, useAbbreviation: true)
                            : null,
                        TrendOk = currDashbrd.NoOfWorkDaysNotWorked - prevDashbrd.NoOfWorkDaysNotWorked <= 0,
                    },
                }
            };
        }

        /// <summary>
        /// Builds the work-time table (Order 2). Total work hours is always present. When expected
        /// work hours is enabled, rows for overtime percentage, total overtime and expected hours
        /// are added, and sorting by row Order puts them as overtime %, total overtime, total work
        /// hours, expected hours.
        /// </summary>
        private MailTemplateTableViewModel GetWorktimeDetailsTable(MailPeriod mailPeriod,
                                                                   DashboardViewModel currDashbrd,
                                                                   DashboardViewModel prevDashbrd)
        {
            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            // Decides between decimal hours (1.50h) and h:mm (1:30) for every duration in this
            // table.
            bool isDecimalNotation = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
            var rows = new List<MailTemplateTableRowViewModel>
            {
                new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("emailMessage.totalWorkHours"),
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.ActualWorkTime, decimalSeparator, isDecimalNotation),
                    CurrentUrl = GetTotalHoursUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.ActualWorkTime, decimalSeparator, isDecimalNotation),
                    PreviousUrl = GetTotalHoursUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                        ? FormatDuration(currDashbrd.ActualWorkTime - prevDashbrd.ActualWorkTime, decimalSeparator, isDecimalNotation, true)
                        : null,
                    TrendOk = currDashbrd.ActualWorkTime - prevDashbrd.ActualWorkTime >= 0,
                    Order = 2
                },
            };
            if (_appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
            {
                rows.AddRange(new MailTemplateTableRowViewModel[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // PercentHoursWorked is shown relative to 100, so 110 becomes +10.0% and
                        // 95 becomes -5.0%. The trend is the difference of the raw percentages,
                        // which equals the difference of the values shown.
                        Title =  _translation.Mapper.GetValueOrDefault("overtime.title") + " %",
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(currDashbrd.PercentHoursWorked - 100, decimalSeparator, true, "%", 1),
                        CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(prevDashbrd.PercentHoursWorked - 100, decimalSeparator, true, "%", 1),
                        PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDouble(currDashbrd.PercentHoursWorked - prevDashbrd.PercentHoursWorked, decimalSeparator, true, "%", 1)
                            : null,
                        TrendOk = (currDashbrd.PercentHoursWorked - prevDashbrd.PercentHoursWorked) >= 0,
                        Order = 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title =   _translation.Mapper.GetValueOrDefault("overtime.totalOvertime"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.Overtime, decimalSeparator, isDecimalNotation, displaySign: true),
                        CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.Overtime, decimalSeparator, isDecimalNotation, displaySign: true),
                        PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDuration(currDashbrd.Overtime - prevDashbrd.Overtime, decimalSeparator, isDecimalNotation, displaySign: true)
                            : null,
                        TrendOk = currDashbrd.Overtime - prevDashbrd.Overtime >= 0,
                        Order = 1
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title =  _translation.Mapper.GetValueOrDefault("emailMessage.expectedWorkHours"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.RequiredWorkTime, decimalSeparator, isDecimalNotation),
                        CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.RequiredWorkTime, decimalSeparator, isDecimalNotation),
                        PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDuration(currDashbrd.RequiredWorkTime - prevDashbrd.RequiredWorkTime, decimalSeparator, isDecimalNotation, displaySign: true)
                            : null,
                        TrendOk = (currDashbrd.RequiredWorkTime - prevDashbrd.RequiredWorkTime) >= 0,
                        Order = 3
                    },
                });
            }

            // The rows carry their own Order values from 0 to 3, independent of the table's Order
            // of 2.
            return new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("dashboard.worktime"),
                TitleUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                Period = GetPeriodName(mailPeriod),
                Rows = rows.OrderBy(x => x.Order).ToArray(),
                Order = 2
            };
        }

        /// <summary>
        /// Builds the work-time alerts table (Order 3). It has a shortfall row when expected work
        /// hours is enabled and late-arrival and early-leave rows when required presence is
        /// enabled. In multi-user mails each cell adds a user count and a top-five per-user list,
        /// and TrendOk is set when occurrences did not rise.
        /// </summary>
        private MailTemplateTableViewModel GetWorktimeAlertsTable(MailPeriod mailPeriod,
                                                                  DashboardViewModel currDashbrd,
                                                                  DashboardViewModel prevDashbrd,
                                                                  bool multipleUsers)
        {
            var rows = new List<MailTemplateTableRowViewModel>();
            var required = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
            var expectedHours = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            bool isDecimalNotation = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
            bool hourFormat24Enabled = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.HourFormat24;

            if (expectedHours.Enabled)
            {
                // The expected-value subtitle appears only when custom work time can be updated or
                // none is configured. Cells use full day words, while the trend uses the d
                // abbreviation: 3 days (2 users) now against 5 days before gives a trend of -2d
                // with TrendOk true.
                rows.Add(new MailTemplateTableRowViewModel
                {
                    AlignVertical = true,
                    Title = _translation.Mapper.GetValueOrDefault("overview.worktimeLessThanExpected"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                        ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatDuration(WorkTimeSettingsExtensions.ExpectedWorkHoursToSeconds(expectedHours.Hours), decimalSeparator, isDecimalNotation)
                        : null,
                    Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfWorkedLessThanRequiredTimeDays, false) + (multipleUsers ? $" ({FormatUser(currDashbrd.NoOfWorkedLessThanRequiredTimeUsers)})" : ""),
                    CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(currDashbrd.WorkedLessThanRequiredTimeDaysByUsers) : null,
                    CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                    Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfWorkedLessThanRequiredTimeDays, false) + (multipleUsers ? $" ({FormatUser(prevDashbrd.NoOfWorkedLessThanRequiredTimeUsers)})" : ""),
                    PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(prevDashbrd.WorkedLessThanRequiredTimeDaysByUsers) : null,
                    PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                    Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                        ? FormatDays(currDashbrd.NoOfWorkedLessThanRequiredTimeDays - prevDashbrd.NoOfWorkedLessThanRequiredTimeDays, displaySign: true, useAbbreviation: true)
                        : null,
                    TrendOk = currDashbrd.NoOfWorkedLessThanRequiredTimeDays - prevDashbrd.NoOfWorkedLessThanRequiredTimeDays <= 0,
                });
            }

            // Worktime by presence
            if (required.Enabled)
            {
                rows.AddRange(new MailTemplateTableRowViewModel[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // Late arrival is compared with the required start time and early leave
                        // with the required end time. Both times are shifted by the day-start
                        // shift and printed in the 12-hour or 24-hour format from the settings.
                        AlignVertical = true,
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.lateArrival"),
                        Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                            ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatTime(required.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift), hourFormat24Enabled)
                            : null,
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfLateArrivalDays, false) + (multipleUsers ? $" ({FormatUser(currDashbrd.NoOfLateArrivalUsers)})" : ""),
                        CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(currDashbrd.LateArrivalDaysByUsers) : null,
                        CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfLateArrivalDays, false) + (multipleUsers ? $" ({FormatUser(prevDashbrd.NoOfLateArrivalUsers)})" : ""),
                        PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(prevDashbrd.LateArrivalDaysByUsers) : null,
                        PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDays(currDashbrd.NoOfLateArrivalDays - prevDashbrd.NoOfLateArrivalDays, displaySign: true, useAbbreviation: true)
                            : null,
                        TrendOk = currDashbrd.NoOfLateArrivalDays - prevDashbrd.NoOfLateArrivalDays <= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        AlignVertical = true,
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.earlyLeave"),
                        Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() || _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                            ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatTime(required.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift), hourFormat24Enabled)
                            : null,
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(currDashbrd.NoOfEarlyLeaveDays, false) + (multipleUsers ? $" ({FormatUser(currDashbrd.NoOfEarlyLeaveUsers)})" : ""),
                        CurrentSubInfo = multipleUsers ? FormatUserNoOfDays(currDashbrd.EarlyLeaveDaysByUsers) : null,
                        CurrentUrl = GetOvertimeUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDays(prevDashbrd.NoOfEarlyLeaveDays, false) + (multipleUsers ? $" ({FormatUser(prevDashbrd.NoOfEarlyLeaveUsers)})" : ""),
                        PreviousSubInfo = multipleUsers ? FormatUserNoOfDays(prevDashbrd.EarlyLeaveDaysByUsers) : null,
                        PreviousUrl = GetOvertimeUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDays(currDashbrd.NoOfEarlyLeaveDays - prevDashbrd.NoOfEarlyLeaveDays, displaySign: true, useAbbreviation: true)
                            : null,
                        TrendOk = currDashbrd.NoOfEarlyLeaveDays - prevDashbrd.NoOfEarlyLeaveDays <= 0,
                    },
                });
            }

            // Rows keep the order in which they were added: shortfall first, then late arrival,
            // then early leave.
            return new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("alerts.workTimeAlerts"),
                TitleUrl = GetDashboardUrl(mailPeriod.Current, _appSettingsSnapshot.GetActualServerUrl()),
                Period = GetPeriodName(mailPeriod),
                Rows = rows.ToArray(),
                Order = 3
            };
        }

        /// <summary>
        /// Builds the average-workday table (Order 4). Start and end are times of day, durations
        /// are forced to h:mm whatever the decimal setting, and trends are signed h:mm differences.
        /// For example, an average start of 9:15 against 9:00 is a difference of 900 seconds, which
        /// gives +0:15 and TrendOk false, because only an earlier or equal start sets it.
        /// </summary>
        private MailTemplateTableViewModel GetAverageWorkdayTable(MailPeriod mailPeriod,
                                                                  DashboardViewModel currDashbrd,
                                                                  DashboardViewModel prevDashbrd)
        {
            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            bool hourFormat24Enabled = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.HourFormat24;
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            bool isDecimalNotation = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
            return new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                TitleUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
                Period = GetPeriodName(mailPeriod),
                Order = 4,
                Rows = new MailTemplateTableRowViewModel[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // The start, end and duration rows are not guarded by
                        // PercentWorkdaysWorked, so a null average simply prints as null. The
                        // active, away and interruption rows are blanked when it is null. Less
                        // away time and fewer interruptions set TrendOk, and interruptions use one
                        // decimal place, so 3.4 against 2.0 gives +1.4.
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgStartTime"),
                        Current = FormatTime(currDashbrd.AvgStartTime, hourFormat24Enabled),
                        CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                        Previous = FormatTime(prevDashbrd.AvgStartTime, hourFormat24Enabled),
                        PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                        Trend = FormatDuration(currDashbrd.AvgStartTime - prevDashbrd.AvgStartTime, decimalSeparator, isDecimalNotation, true, true),
                        TrendOk = (currDashbrd.AvgStartTime - prevDashbrd.AvgStartTime) <= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgEndTime"),
                        Current = FormatTime(currDashbrd.AvgEndTime, hourFormat24Enabled),
                        CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                        Previous = FormatTime(prevDashbrd.AvgEndTime, hourFormat24Enabled),
                        PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                        Trend = FormatDuration(currDashbrd.AvgEndTime - prevDashbrd.AvgEndTime, decimalSeparator, isDecimalNotation, true, true),
                        TrendOk = (currDashbrd.AvgEndTime - prevDashbrd.AvgEndTime) >= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                        Current = FormatDuration(currDashbrd.AvgDuration, decimalSeparator, isDecimalNotation, false, true),
                        CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                        Previous = FormatDuration(prevDashbrd.AvgDuration, decimalSeparator, isDecimalNotation, false, true),
                        PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl),
                        Trend = FormatDuration(currDashbrd.AvgDuration - prevDashbrd.AvgDuration, decimalSeparator, isDecimalNotation, true, true),
                        TrendOk = (currDashbrd.AvgDuration - prevDashbrd.AvgDuration) >= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("usage.avgActive"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.AvgActive, decimalSeparator, isDecimalNotation, false, true),
                        CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.AvgActive, decimalSeparator, isDecimalNotation, false, true),
                        PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDuration(currDashbrd.AvgActive - prevDashbrd.AvgActive, decimalSeparator, isDecimalNotation, true, true)
                            : null,
                        TrendOk = (currDashbrd.AvgActive - prevDashbrd.AvgActive) >= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title =  _translation.Mapper.GetValueOrDefault("usage.avgAway"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(currDashbrd.AvgAway, decimalSeparator, isDecimalNotation, false, true),
                        CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDuration(prevDashbrd.AvgAway, decimalSeparator, isDecimalNotation, false, true),
                        PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDuration(currDashbrd.AvgAway - prevDashbrd.AvgAway, decimalSeparator, isDecimalNotation, true, true)
                            : null,
                        TrendOk = (currDashbrd.AvgAway - prevDashbrd.AvgAway) <= 0,
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("usage.avgInterruptions"),
                        Current = currDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(currDashbrd.AvgNoOfInteruptions, decimalSeparator, false, decimalPlaces: 1),
                        CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.PercentWorkdaysWorked == null ? null : FormatDouble(prevDashbrd.AvgNoOfInteruptions, decimalSeparator, false, decimalPlaces: 1),
                        PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl),
                        Trend = currDashbrd.PercentWorkdaysWorked != null && prevDashbrd.PercentWorkdaysWorked != null
                            ? FormatDouble(currDashbrd.AvgNoOfInteruptions - prevDashbrd.AvgNoOfInteruptions, decimalSeparator, true, decimalPlaces: 1)
                            : null,
                        TrendOk = (currDashbrd.AvgNoOfInteruptions - prevDashbrd.AvgNoOfInteruptions) <= 0,
                    }
                }
            };
        }

        /// <summary>
        /// Builds the top achievers table (Order 5), which is added only for multi-user mails and
        /// shown without trends. Each row names the leading user for each period and puts that
        /// user's value into a one-element sub-info array, formatted as a duration for totals and
        /// as a time of day for start and end.
        /// </summary>
        private MailTemplateTableViewModel GetTopAchieversTable(MailPeriod mailPeriod,
                                                                DashboardViewModel currDashbrd,
                                                                DashboardViewModel prevDashbrd)
        {
            string serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            bool hourFormat24Enabled = _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.HourFormat24;
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            bool isDecimalNotation = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
            return new MailTemplateTableViewModel
            {
                TrendEnabled = false,
                Title = _translation.Mapper.GetValueOrDefault("dashboard.topAchivers"),
                TitleUrl = GetDashboardUrl(mailPeriod.Current, serverUrl),
                Period = GetPeriodName(mailPeriod),
                Order = 5,
                Rows = new MailTemplateTableRowViewModel[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // When a period has no leader, the null-conditional gives a null name and
                        // the formatter receives null. The sub-info array then holds a single null
                        // entry rather than being empty.
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.mostOnTheJob"),
                        Current = currDashbrd.MostOnTheJob?.Name,
                        CurrentSubInfo = new string[] { FormatDuration(currDashbrd.MostOnTheJob?.Value, decimalSeparator, isDecimalNotation) },
                        CurrentUrl = GetTotalHoursUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.MostOnTheJob?.Name,
                        PreviousSubInfo = new string[] { FormatDuration(prevDashbrd.MostOnTheJob?.Value, decimalSeparator, isDecimalNotation) },
                        PreviousUrl = GetTotalHoursUrl(mailPeriod.Previous, serverUrl)
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.leastIdle"),
                        Current = currDashbrd.LeastAway?.Name,
                        CurrentSubInfo = new string[] { FormatDuration(currDashbrd.LeastAway?.Value, decimalSeparator, isDecimalNotation) },
                        CurrentUrl = GetUsageUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.LeastAway?.Name,
                        PreviousSubInfo = new string[] { FormatDuration(prevDashbrd.LeastAway?.Value, decimalSeparator, isDecimalNotation) },
                        PreviousUrl = GetUsageUrl(mailPeriod.Previous, serverUrl)
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.earliestPerson"),
                        Current = currDashbrd.EarliestPerson?.Name,
                        CurrentSubInfo = new string[] { FormatTime(currDashbrd.EarliestPerson?.Value, hourFormat24Enabled) },
                        CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.EarliestPerson?.Name,
                        PreviousSubInfo = new string[] { FormatTime(prevDashbrd.EarliestPerson?.Value, hourFormat24Enabled) },
                        PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl)
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.latestToGoHome"),
                        Current = currDashbrd.LatestToGoHome?.Name,
                        CurrentSubInfo = new string[] { FormatTime(currDashbrd.LatestToGoHome?.Value, hourFormat24Enabled) },
                        CurrentUrl = GetStartEndUrl(mailPeriod.Current, serverUrl),
                        Previous = prevDashbrd.LatestToGoHome?.Name,
                        PreviousSubInfo = new string[] { FormatTime(prevDashbrd.LatestToGoHome?.Value, hourFormat24Enabled) },
                        PreviousUrl = GetStartEndUrl(mailPeriod.Previous, serverUrl)
                    }
                }
            };
        }
    }
}
