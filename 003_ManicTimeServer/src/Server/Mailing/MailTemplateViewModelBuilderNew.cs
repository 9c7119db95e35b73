/*
 * Assembles the data for a periodic work-time report email that compares a current period with the
 * one before it. BuildAsync is the entry point: it derives both periods from the report type,
 * loads a per-user dashboard summary for each, and passes the pair to table builders that emit
 * current, previous and trend cells. It then adds three top-ten lists (applications and titles,
 * tags, categories) from the report services. The formatting helpers return null for null input,
 * so missing data gives empty cells. Report type, team, subject template, date format and today's
 * date are fixed at construction and shared by every method.
 */
using System.Globalization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines.Filtering;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>
    /// One instance serves one mail configuration: its report type, optional team and subject
    /// template are set in the constructor, and every later call reads them. BuildAsync may be
    /// called with different dates, but the team, report type and the cached today value stay the
    /// same for the life of the instance.
    /// </summary>
    public class MailTemplateViewModelBuilderInstance
    {
        /// <summary>
        /// Supplies the application/title and category top lists used in the groups section of the
        /// email.
        /// </summary>
        private readonly TopGroupsReportService _topGroupsReportService;
        /// <summary>
        /// Used only by GetTopTagsAsync to build the common tag report query, with isMailing set to
        /// true.
        /// </summary>
        private readonly AnalyticsService _analyticsService;
        /// <summary>
        /// Creates a RangeService per BuildAsync call; the same service is handed to both dashboard
        /// loads so the current and previous period are computed with one instance.
        /// </summary>
        private readonly RangeServiceProvider _rangeServiceProvider;
        /// <summary>
        /// Looked up by team id to get the team name for the subject and the subtitle.
        /// </summary>
        private readonly TeamDatabase _teamDatabase;
        private readonly TagReports _tagReports;
        /// <summary>
        /// Source of every display and work-time setting read here: decimal separator, hour format,
        /// time span format, time zone, server URL, day start shift, required presence and expected
        /// work hours. Each table builder reads the settings again rather than caching them.
        /// </summary>
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        /// <summary>
        /// Holds the Mapper used for every translated label; the same object is also put on the
        /// model so the template can resolve its own text.
        /// </summary>
        private readonly Translation _translation;
        /// <summary>
        /// Chooses the period length (annual, monthly, weekly), the period labels, the date range
        /// wording in the subject, and the tag report grouping in GetTopTagsAsync.
        /// </summary>
        private readonly MailReportType _reportType;
        /// <summary>
        /// Optional team filter. URL building and the subject treat both null and 0 as no team;
        /// GetDashboardViewModelAsync checks only HasValue when choosing its timeline filter.
        /// </summary>
        private readonly int? _teamId;
        /// <summary>
        /// Subject text with placeholders: "[team]" is replaced by the team name when a team is
        /// set, and "[range]" by the formatted current period.
        /// </summary>
        private readonly string _subjectTemplate;
        /// <summary>
        /// Reads per-user day work summaries for a date range; the result dictionary is keyed by
        /// user id.
        /// </summary>
        private readonly DayWorkSummaryReader _dayWorkSummaryReader;
        /// <summary>
        /// Supplies the users whose ids key the work summaries; every key returned by the summary
        /// reader must exist in the dictionary built from this database.
        /// </summary>
        private readonly IUserDatabase _userDatabase;
        /// <summary>
        /// When multitenancy is enabled, dashboards are restricted to the tenant's single user
        /// instead of all users or a team.
        /// </summary>
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ITenantAccessor _tenantAccessor;
        /// <summary>
        /// Turns a set of TimelineFilter values into the filter function placed on the summary
        /// query in the non-multitenant branch.
        /// </summary>
        private readonly TimelineFilterFuncFactory _timelineFilterFactory;

        /// <summary>
        /// Pattern for dates in links and in the category report arguments: month and day without
        /// leading zeros, then a four-digit year, separated by hyphens.
        /// </summary>
        private readonly string _dateFormat;
        /// <summary>
        /// Captured once at construction in the configured time zone (or local zone) and used only
        /// as the dayDate link parameter; the dashboards compute their own today on each call.
        /// </summary>
        private readonly DateOnly _today;

        /// <summary>
        /// Stores the collaborators and mail settings; no data is loaded here. Reading the time
        /// zone for _today is the only work beyond assignment.
        /// </summary>
        public MailTemplateViewModelBuilderInstance(
            TopGroupsReportService topGroupsReportService,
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
            TimelineFilterFuncFactory timelineFilterFactory
            )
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

            // The same format must be used for the from, to and dayDate link parameters and for
            // the category report strings, because they are all produced from this one field.
            _dateFormat = "M-d-yyyy";
            // Evaluated once, so an instance kept past midnight still reports the earlier day in
            // its links.
            _today = _appSettingsSnapshot.GetTimeZoneInfoOrLocal().Today();
        }

        /// <summary>
        /// Builds the complete email model. currentDate and forceCurrentPeriod go to MailPeriod,
        /// which yields the Current and Previous start/end pairs that every table and link uses.
        /// The team is read from the instance, not from a parameter.
        /// </summary>
        public async Task<MailTemplateViewModel> BuildAsync(
            DateTime currentDate,
            bool forceCurrentPeriod,
            CancellationToken cancellationToken)
        {
            // Created once here and shared by both dashboard loads below.
            var rangeService = _rangeServiceProvider.Create();
            // MailPeriod exposes Current and Previous as Tuple<DateTime, DateTime> (start, end).
            // The configured first day of the week is passed because it decides where weekly
            // periods begin.
            var mailPeriod = new MailPeriod(
                _reportType,
                currentDate,
                _appSettingsSnapshot.GetGeneralFirstDayOfWeek(),
                forceCurrentPeriod);

            // The current and previous dashboards are loaded one after the other, each with its
            // own user lookup and summary query.
            var currDashbrd = await GetDashboardViewModelAsync(
                mailPeriod.Current,
                _teamId,
                rangeService,
                cancellationToken)
            .ConfigureAwait(false);
            // The previous period is loaded with the same team and range service, so its numbers
            // compare with the current ones.
            var prevDashbrd = await GetDashboardViewModelAsync(
                mailPeriod.Previous,
                _teamId,
                rangeService,
                cancellationToken)
            .ConfigureAwait(false);
            // True when either period has more than one user. It decides whether the top achievers
            // table is added and whether the alert rows append user counts and per-user lists.
            var multipleUsers = currDashbrd.NoOfAllUsers > 1 || prevDashbrd.NoOfAllUsers > 1;
            // Base for every link in the model; GetUrl trims trailing slashes from it before
            // appending paths.
            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            // Title and Subject are produced by two separate GetSubjectAsync calls, each of which
            // loads the team name again when a team is set. The day counts come from the current
            // period only.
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

            // A subtitle is set only for a real team; null or 0 leaves Subtitle unset.
            if (_teamId is { } && _teamId != 0)
            {
                // This lookup uses CancellationToken.None, so cancelling the build does not stop
                // it.
                model.Subtitle = await GetSubtitleAsync(_teamId.Value, CancellationToken.None).ConfigureAwait(false);
            }

            // These three tables are always present; their list order does not matter because the
            // list is sorted by Order afterwards.
            var tables = new List<MailTemplateTableViewModel>
            {
                GetAttendanceDetailsTable(
                    mailPeriod,
                    currDashbrd,
                    prevDashbrd),
                GetWorktimeDetailsTable(
                    mailPeriod,
                    currDashbrd,
                    prevDashbrd),
                GetAverageWorkdayTable(
                    mailPeriod,
                    currDashbrd,
                    prevDashbrd)
            };
            // Ranking individuals only makes sense with several users, so single-user reports skip
            // this table.
            if (multipleUsers)
                tables.Add(GetTopAchieversTable(
                    mailPeriod,
                    currDashbrd,
                    prevDashbrd));
            // The alerts table has rows only for enabled settings, so it is added only when at
            // least one of the two settings is on; this keeps it from ever being empty here.
            if (_appSettingsSnapshot.GetWorkTimeRequiredPresence().Enabled
                || _appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
                tables.Add(GetWorktimeAlertsTable(
                    mailPeriod,
                    currDashbrd,
                    prevDashbrd,
                    multipleUsers));
            // Sorting by Order gives attendance (1), work time (2), alerts (3), average workday
            // (4), top achievers (5), whatever the insertion order.
            model.Tables = tables.OrderBy(a => a.Order).ToArray();
            // Three groups in fixed order: tracked applications and titles, tags, then categories.
            // Each covers only the current period and links to its analytics page.
            model.Groups = new[]
            {
                new MailTemplateGroupViewModel
                {
                    // Applications and titles are requested together with a limit of 10; the start
                    // and end DateTimes are wrapped in the shared Date type, while categories
                    // below take strings in _dateFormat.
                    Url = GetApplicationsUrl(mailPeriod.Current, serverUrl),
                    Name = _translation.Mapper.GetValueOrDefault("groups.tracked.title"),
                    Items = await GetTopGroupsAsync(
                        new[]
                        {
                            ReportGroupType.Application,
                            ReportGroupType.Title
                        },
                        new Oblatix.ManicTime.Shared.Date(mailPeriod.Current.Item1),
                        new Oblatix.ManicTime.Shared.Date(mailPeriod.Current.Item2),
                        maxResultCount: 10,
                        cancellationToken: cancellationToken)
                        .ConfigureAwait(false),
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
                    Items = await GetTopCategoriesAsync(
                        mailPeriod.Current.Item1.ToString(_dateFormat),
                        mailPeriod.Current.Item2.ToString(_dateFormat),
                        maxResultCount: 10,
                        cancellationToken: cancellationToken)
                        .ConfigureAwait(false)
                },
            };

            // The model is complete here; nothing in it is filled in later.
            return model;
        }

        /// <summary>
        /// Formats a nullable double with a fixed number of decimals, a chosen decimal separator,
        /// an optional leading plus for positive values and an optional suffix. Example: 12.345
        /// with "," as separator, showSign and suffix "%" gives "+12,3%"; negative values carry the
        /// minus sign from number formatting; zero gets no sign.
        /// </summary>
        private string? FormatDouble(double? value, string decimalSeparator, bool showSign = false, string? suffix = null, int decimals = 1)
        {
            // Null input passes through so callers can feed lifted arithmetic results (null when
            // either side is null) straight in.
            if (value is null) return null;

            // A fresh NumberFormatInfo starts from invariant settings, so only the decimal
            // separator comes from the display setting and the server culture has no effect.
            var formatInfo = new NumberFormatInfo()
            {
                NumberDecimalSeparator = decimalSeparator
            };
            // The pattern is "0." followed by `decimals` zeros, e.g. "0.0" for the default and
            // "0.00" for durations; values are rounded to that many places.
            var str = value.Value.ToString("0." + new string('0', decimals), formatInfo);

            // Only strictly positive values get "+", so a zero trend prints without a sign.
            if (showSign && value.Value > 0)
            {
                str = "+" + str;
            }

            if (!string.IsNullOrEmpty(suffix))
            {
                str += suffix;
            }

            return str;
        }

        /// <summary>
        /// Formats a number of seconds either as decimal hours or as hours:minutes. Decimal form:
        /// 5400 s gives "1.50h". Time form: 5400 s gives "1:30", and with showSign -5400 s gives
        /// "-1:30". forceTimeFormat makes the time form win even when the decimal setting is on;
        /// the average and trend rows use it.
        /// </summary>
        private string? FormatDuration(long? seconds, string decimalSeparator, bool isDecimalFormat, bool showSign = false, bool forceTimeFormat = false)
        {
            // Null stays null, which leaves the table cell empty.
            if (seconds == null)
            {
                return null;
            }

            // TimeSpan.FromSeconds keeps the sign, so negative trends arrive as negative spans.
            var timeSpan = TimeSpan.FromSeconds(seconds.Value);

            // The decimal branch delegates to FormatDouble with two decimals and an "h" suffix;
            // negative values keep their minus there.
            if (isDecimalFormat && !forceTimeFormat)
            {
                return FormatDouble(timeSpan.TotalHours, decimalSeparator, showSign, "h", 2);
            }
            
            // Minutes are taken as an absolute value because a negative span has negative
            // components; leftover seconds are dropped, so 5459 s still shows "1:30".
            var minutes = Math.Abs(timeSpan.Minutes);
            // Hours come from TotalHours, not Hours, so durations of a day or more keep counting,
            // e.g. 97200 s gives "27:00"; the absolute value is truncated to an int.
            var duration = $"{(int)Math.Abs(timeSpan.TotalHours)}:{minutes:D2}";

            // The sign is added by hand because the hours and minutes were made absolute; without
            // showSign a negative duration prints with no sign.
            if (showSign && seconds.Value != 0)
            {
                duration = seconds.Value > 0 ? "+" + duration : "-" + duration;
            }
            return duration;
        }

        /// <summary>
        /// Renders seconds since the start of the day as a clock time: 30600 gives "08:30" in
        /// 24-hour mode or "8:30 AM" otherwise. Null gives null.
        /// </summary>
        private string? FormatTime(long? seconds, bool is24Hour)
        {
            if (!seconds.HasValue)
            {
                return null;
            }

            // A value of 24 hours or more wraps to the hour within its day in both branches,
            // because "hh" prints the hour component and the DateTime lands on a later day.
            var timeSpan = TimeSpan.FromSeconds(seconds.Value);
            // InvariantInfo fixes the AM/PM designators regardless of the server culture.
            return is24Hour ? timeSpan.ToString(@"hh\:mm") : new DateTime(timeSpan.Ticks).ToString("h:mm tt", DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Turns a per-user day count list into at most six display lines: the five users with the
        /// most days as "Name (3d)", then one summary line for the rest. With seven users whose
        /// last two have 2 and 1 days, the sixth line reads "2 &lt;other users text&gt; (3d)". An
        /// empty array gives an empty result.
        /// </summary>
        private string[] FormatUserNoOfDays(Controllers.WebSite.Reports.Analytics.Dashboard.UserNoOfDays[] users)
        {
            var max_items = 5;

            // Sorting descending puts the users with the most days first; ties keep their input
            // order because OrderByDescending is stable.
            var dataArr = users.OrderByDescending(g => g.NoOfDays).ToArray();
            // Short day format is used, so counts show as "3d" with no space or translation.
            var result = dataArr.Take(max_items).Select(i => i.Name + " (" + FormatDays(i.NoOfDays, false, true) + ")").ToList();
            // The summary line appears only when there are more than five users; it shows how many
            // were left out and their total days.
            if (users.Length > max_items)
            {
                result.Add($"{dataArr.Skip(max_items).Count()} {_translation.Mapper.GetValueOrDefault("emailMessage.otherUsers")} ({FormatDays(dataArr.Skip(max_items).Sum(s => s.NoOfDays), false, true)})");
            }
            return result.ToArray();
        }
        /// <summary>
        /// Builds a link into the private analytics pages: base URL without trailing slashes, then
        /// "/private", the page path, a fixed groupBy=2, from and to for the given range, dayDate
        /// for the cached today, and teamId only for a non-null, non-zero team. The date values
        /// contain only digits and hyphens, so they go into the query string without encoding.
        /// </summary>
        private string GetUrl(string relativeUrl, Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return baseUrl.TrimEnd('/') +
                "/private" +
                relativeUrl +
                "?groupBy=2" +
                $"&from={range.Item1.ToString(_dateFormat)}" +
                $"&to={range.Item2.ToString(_dateFormat)}" +
                $"&dayDate={_today.ToString(_dateFormat)}" +
                (_teamId is null || _teamId == 0 ? "" : $"&teamId={_teamId}");
        }

        /// <summary>
        /// These wrappers only choose the analytics page path; all query parameters come from
        /// GetUrl, so links to the same range differ only by path.
        /// </summary>
        private string GetAttendanceUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/attendance", range, baseUrl);
        }

        /// <summary>
        /// The overtime page is the target for the work time table and every alerts row.
        /// </summary>
        private string GetOvertimeUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/overtime", range, baseUrl);
        }

        private string GetStartEndUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/startEnd", range, baseUrl);
        }

        private string GetDashboardUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/dashboard", range, baseUrl);
        }

        private string GetUsageUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/usage", range, baseUrl);
        }

        private string GetCategoriesUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/groups/categories", range, baseUrl);
        }

        private string GetApplicationsUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/groups/applications", range, baseUrl);
        }

        /// <summary>
        /// Tags link to the drill-down tags page rather than a groups page, unlike applications and
        /// categories.
        /// </summary>
        private string GetTagsUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/drill-down-tags", range, baseUrl);
        }

        private string GetTotalHoursUrl(Tuple<DateTime, DateTime> range, string baseUrl)
        {
            return GetUrl("/analytics/totalHours", range, baseUrl);
        }

        /// <summary>
        /// Formats a day count with a singular or plural suffix. Long form uses the translated
        /// "day"/"days" after a space; short form uses "d" for both. Examples: 3 long gives "3
        /// days", -1 trended short gives "-1d", 2 trended short gives "+2d". Null returns null.
        /// </summary>
        private string? FormatDays(int? days, bool trendedData = false, bool shortFormat = false)
        {
            // The suffixes are built before the null check, so the translation lookups happen even
            // for null input.
            var daySuffixes = shortFormat ? new[] { "d", "d" } :
                new[]
                {
                    " " + _translation.Mapper.GetValueOrDefault("day"),
                    " " + _translation.Mapper.GetValueOrDefault("days")
                };

            if (days is null)
                return null;
            // The singular suffix is chosen by absolute value, so -1 is singular and 0 is plural.
            var res = Math.Abs(days.Value) == 1 ? $"{days}{daySuffixes[0]}" : $"{days}{daySuffixes[1]}";
            // Only trend cells pass trendedData; positive changes get "+", negative ones already
            // carry "-".
            if (trendedData && days > 0)
            {
                res = "+" + res;
            }

            return res;
        }

        /// <summary>
        /// Formats a user count: exactly 1 uses the singular lowercase word, any other value
        /// including 0 uses the plural. Null returns null.
        /// </summary>
        private string? FormatUser(int? user)
        {
            if (user is null)
                return null;
            return user == 1 ? "1 " + _translation.Mapper.GetValueOrDefault("userLowercase") : $"{user} " + _translation.Mapper.GetValueOrDefault("usersLowercase");
        }

        /// <summary>
        /// Maps the report type to its three period labels (in this, this, previous). Any other
        /// type gets the untranslated literal "Period" for all three.
        /// </summary>
        private MailTemplatePeriodText GetPeriodName(MailPeriod mailPeriod)
        {
            return mailPeriod.ReportType switch
            {
                MailReportType.Annual => new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisYear"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisYear"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousYear")
                },
                MailReportType.Monthly => new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisMonth"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisMonth"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousMonth")
                },
                MailReportType.Weekly => new MailTemplatePeriodText
                {
                    InThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.inThisWeek"),
                    ThisPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.thisWeek"),
                    PreviousPeriod = _translation.Mapper.GetValueOrDefault("emailMessage.previousWeek")
                },
                _ => new MailTemplatePeriodText { InThisPeriod = "Period", ThisPeriod = "Period", PreviousPeriod = "Period" }
            };
        }

        /// <summary>
        /// Produces "&lt;team label&gt;: &lt;team name&gt;" for the subtitle line under the title.
        /// </summary>
        private async Task<string> GetSubtitleAsync(int teamId, CancellationToken cancellationToken)
        {
            var str = $"{_translation.Mapper.GetValueOrDefault("links.team")}: {await GetTeamNameAsync(teamId, cancellationToken).ConfigureAwait(false)}";
            return str;
        }

        /// <summary>
        /// Loads the team and returns its name; the result of GetAsync is used directly, with no
        /// check before reading Name.
        /// </summary>
        private async Task<string> GetTeamNameAsync(int teamId, CancellationToken cancellationToken)
        {
            var team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);
            return team.Name;
        }

        /// <summary>
        /// Fills the subject template and limits the result to 512 characters. With a team,
        /// "[team]" is replaced first, then GetTitle replaces "[range]" in the result, so a
        /// "[range]" inside a team name is replaced as well.
        /// </summary>
        private async Task<string> GetSubjectAsync(MailPeriod period, CancellationToken cancellationToken)
        {
            string str;
            // Null and 0 both mean no team, matching the check in GetUrl.
            if (_teamId is null || _teamId == 0)
            {
                str = GetTitle(period, _subjectTemplate);
            }
            else
            {
                var teamName = await GetTeamNameAsync(_teamId.Value, cancellationToken).ConfigureAwait(false);
                str = GetTitle(period, _subjectTemplate.Replace("[team]", teamName));
            }

            // The range slice keeps strings of 512 characters or fewer unchanged and cuts longer
            // ones to exactly 512.
            return str[..Math.Min(str.Length, 512)];
        }

        /// <summary>
        /// Replaces "[range]" with the current period as formatted by DateRangeHelper. The report
        /// type picks the range style, and the start and end are reduced to dates, dropping any
        /// time of day.
        /// </summary>
        private string GetTitle(
            MailPeriod period,
            string titleTemplate)
        {
            // Only the current period goes into the title; the previous period never appears in
            // the subject.
            var range = DateRangeHelper.Format(
                period.ReportType.ToMailingDateRangeType(),
                new Interval<DateOnly>(
                    DateOnly.FromDateTime(period.Current.Item1),
                    DateOnly.FromDateTime(period.Current.Item2)),
                _translation);
            return titleTemplate.Replace("[range]", range);
        }

        /// <summary>
        /// Fetches the category top list for the instance's team. from and to are date strings in
        /// _dateFormat. The user, day-of-week and hour filters default to null and BuildAsync
        /// leaves them so. A null report result becomes an empty array, so the group always has an
        /// Items array.
        /// </summary>
        private async Task<MailTemplateGroupItemViewModel[]> GetTopCategoriesAsync(
            string from,
            string to,
            string[]? userIds = null,
            int maxResultCount = 10,
            string? daysOfWeek = null,
            string? hoursOfDay = null,
            CancellationToken cancellationToken = default
            )
        {
            var reportData = await _topGroupsReportService.GetCategoriesReportAsync(
                from,
                to,
                _teamId,
                userIds,
                maxResultCount,
                daysOfWeek,
                hoursOfDay,
                cancellationToken)
                .ConfigureAwait(false);

            // Each item is converted with the display decimal separator, which is read again for
            // every item.
            return reportData is not null ? reportData
                .Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator()))
                .ToArray() : Array.Empty<MailTemplateGroupItemViewModel>();
        }

        /// <summary>
        /// Fetches the top groups of the given types (BuildAsync asks for applications and titles)
        /// for the instance's team over a Date range. The optional day-of-week and hour strings are
        /// parsed by AnalyticsService before the call. A null result becomes an empty array.
        /// </summary>
        private async Task<MailTemplateGroupItemViewModel[]> GetTopGroupsAsync(
            ReportGroupType[] types,
            Oblatix.ManicTime.Shared.Date from,
            Oblatix.ManicTime.Shared.Date to,
            string[]? userIds = null,
            int maxResultCount = 10,
            string? daysOfWeek = null,
            string? hoursOfDay = null,
            CancellationToken cancellationToken = default
            )
        {
            // The literal 0 and null arguments are passed through unchanged; maxResultCount caps
            // the list, 10 by default.
            var reportData = await _topGroupsReportService.GetReportAsync(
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
                    cancellationToken
                )
                .ConfigureAwait(false);

            return reportData is not null ? reportData
                .Select(a => new MailTemplateGroupItemViewModel(a, _appSettingsSnapshot.GetDisplayDecimalSeparator()))
                .ToArray() : Array.Empty<MailTemplateGroupItemViewModel>();
        }

        /// <summary>
        /// Builds a dashboard summary for one date range. It loads the work-time settings and
        /// users, builds a per-user day work summary query restricted either to the tenant's user
        /// or to a team or user set, reads the summaries, keys them by ServerUser and hands
        /// everything to DashboardViewModel.CreateFromResult.
        /// </summary>
        private async Task<DashboardViewModel> GetDashboardViewModelAsync(Tuple<DateTime, DateTime> range,
            int? teamId,
            RangeService rangeService,
            CancellationToken cancellationToken)
        {
            // Required presence gives the expected start and end times; its values are converted
            // and passed below whether or not the setting is enabled.
            var requiredPresenceSettings = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
            var expectedWorkHoursSettings = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
            // Per-user expected presence from the custom work time settings, passed through to the
            // dashboard computation.
            var presenceByUser = CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(_appSettingsSnapshot);
            var tz = _appSettingsSnapshot.GetTimeZoneInfoOrLocal();

            // The range is reduced to DateOnly values, so times of day in the period bounds do not
            // affect the query.
            var query = DayWorkSummaryQuery
                .GroupByUser(
                    DateOnly.FromDateTime(range.Item1),
                    DateOnly.FromDateTime(range.Item2)
                );

            Dictionary<int, ServerUser> allUsers;
            // In multitenant mode the team id is ignored: only the tenant's user is loaded and the
            // filter keeps timelines owned by that user.
            if (_multitenancySettings.Enabled)
            {
                // A tenant without a user id stops the build with InvalidOperationException before
                // any query runs.
                var userId = _tenantAccessor.Tenant.UserId ?? throw new InvalidOperationException("Tenant not set");
                var user = await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken)
                    .ConfigureAwait(false);
                // The dictionary is keyed by user id so summary results can be mapped back to
                // users below.
                allUsers = user.ToDictionary(a => a.UserId);
                // The lambda reads the tenant's user id when the filter runs, not the local userId
                // captured above.
                query = query with { Filter = t => t.OwnerId == _tenantAccessor.Tenant.UserId };
            }
            else
            {
                // Every user is loaded even when a team is set, because the summary keys are
                // resolved through this dictionary.
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                allUsers = users.ToDictionary(a => a.UserId);

                // A HashSet removes duplicate filters before the filter factory is called.
                var timelineFilters = new HashSet<TimelineFilter>();
                // A team id (including 0) gives a single team filter; otherwise there is one
                // filter per known user.
                if (teamId.HasValue)
                {
                    timelineFilters.Add(new TimelineFilter(teamId: teamId.Value, userId: null));
                }
                else
                {
                    timelineFilters.AddRange(allUsers.Keys.Select(a => new TimelineFilter(userId: a)));
                }

                // The factory turns the filter set into the predicate placed on the query; this
                // awaits, so it happens before the summary read.
                var filter = await _timelineFilterFactory.CreateForTimelineFiltersAsync(
                        timelineFilters,
                        cancellationToken
                    )
                    .ConfigureAwait(false);
                query = query with { Filter = filter };
            }

            // Returns summaries keyed by user id for every user the filter lets through.
            var workSummaryPerUserDict =
                await _dayWorkSummaryReader.GetAsync(query, cancellationToken).ConfigureAwait(false);
            // Each key is looked up with the indexer, so a summary for a user id missing from
            // allUsers throws KeyNotFoundException.
            var workSummaryPerUser = workSummaryPerUserDict
                .ToDictionary(a => allUsers[a.Key], a => a.Value);

            // The dashboard takes the shared Date type for its range, while the query above used
            // DateOnly.
            var fromDate = range.Item1.ToDate();
            var toDate = range.Item2.ToDate();

            // Expected hours are passed only when enabled, otherwise null. Presence start and end
            // are converted to seconds after applying the day start shift, and today is taken from
            // the time zone at this call rather than from _today.
            return DashboardViewModel.CreateFromResult(
                fromDate,
                toDate,
                tz.Today(),
                workSummaryPerUser,
                expectedWorkHoursSettings.Enabled ? expectedWorkHoursSettings.Hours : null,
                requiredPresenceSettings.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                requiredPresenceSettings.EndTimeOfDay.EndTimeSpanToSecondsWithDayStartShift(dayStartShift),
                dayStartShift,
                rangeService,
                presenceByUser);
        }

        /// <summary>
        /// Builds the tag top list for a range. Every tag combination row is reduced to its first
        /// single tag, rows sharing that tag (ignoring case) are summed, the ten largest are kept,
        /// and each gets a percentage of the overall total plus a formatted duration.
        /// </summary>
        private async Task<MailTemplateGroupItemViewModel[]> GetTopTagsAsync(
            Tuple<DateTime, DateTime> dateRange,
            CancellationToken cancellationToken
        )
        {
            // Weekly reports total by month, monthly reports by week, and every other type by
            // month.
            var tagReportTotalBy = _reportType == MailReportType.Weekly
                ? TagReportTotalBy.Month
                : _reportType == MailReportType.Monthly
                    ? TagReportTotalBy.Week
                    : TagReportTotalBy.Month;

            // The common query applies the team and the mail context (isMailing) to the tag
            // report; the null argument is passed as is.
            var commonQuery = await _analyticsService.CreateReportQueryAsync(
                ReportGroupType.Tag,
                _teamId,
                null,
                cancellationToken,
                isMailing: true)
                .ConfigureAwait(false);

            // Only the from and to dates and the total grouping are set on GetTagsQuery; the other
            // arguments are null.
            var reportResult = await _tagReports.GetAsync(
                    new GetTagsQuery(
                        dateRange.Item1.ToDate(),
                        dateRange.Item2.ToDate(),
                        null,
                        null,
                        null,
                        tagReportTotalBy,
                        null,
                        commonQuery
                    ),
                    cancellationToken
                )
                .ConfigureAwait(false);

            // No rows means no tags, and returning early also keeps the percentage division below
            // from running with no data.
            if (reportResult.Rows.Length == 0) return Array.Empty<MailTemplateGroupItemViewModel>();

            // The total is the sum of the first column of TotalSeconds for every row, the same
            // column each tag's duration is taken from, so percentages share one base.
            var total = reportResult.TotalSeconds.Sum(a => a[0]);
            // Rows and TotalSeconds are parallel arrays: the row index i picks that row's
            // durations. Grouping uses OrdinalIgnoreCase, so "Work" and "work" merge, and the
            // group key keeps the casing of the first one seen.
            var tags = reportResult.Rows
                .Select((a, i) => new
                {
                    TopTag = a.Key.GetAllSingleTagsInSingleCasingFromTagCombination()[0],
                    Durations = reportResult.TotalSeconds[i]
                })
                .Select(a => new
                {
                    a.TopTag,
                    Total = a.Durations[0]
                })
                .GroupBy(a => a.TopTag, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(a => a.Sum(b => b.Total))
                .Take(10)
                .Select(a =>
                {
                    // The group sum is recomputed here after ordering; it equals the value used
                    // for sorting.
                    var duration = a.Sum(b => b.Total);

                    // Percentage is duration divided by total times 100, rounded by
                    // Convert.ToInt32 to the nearest integer with ties to even: 9000 s of 36000 s
                    // gives 25. The duration uses the decimal or time display setting.
                    return new MailTemplateGroupItemViewModel
                    {
                        DisplayName = a.Key,
                        Percentage =
                            Convert.ToInt32(
                                (double)duration / total *
                                100),
                        DisplayValue =
                            FormatDuration(
                                duration,
                                _appSettingsSnapshot.GetDisplayDecimalSeparator(),
                                _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() ==
                                TimeSpanFormat.Decimal)
                    };
                })
                .ToArray();

            return tags;
        }

        /// <summary>
        /// Builds the attendance table (Order 1) with three rows: percentage of workdays worked,
        /// workdays worked, and workdays not worked, each with current, previous and trend cells
        /// and links to the attendance page for the matching period.
        /// </summary>
        private MailTemplateTableViewModel GetAttendanceDetailsTable(
            MailPeriod period,
            DashboardViewModel current,
            DashboardViewModel prev)
        {
            // Each table builder reads the server URL and display settings itself, so each can be
            // called on its own.
            var baseUrl = _appSettingsSnapshot.GetActualServerUrl();
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            var table = new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("attendance.title"),
                TitleUrl = GetAttendanceUrl(period.Current, baseUrl),
                Period = GetPeriodName(period),
                Order = 1,
                Rows = new[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // The percentage row relies on FormatDouble's null handling; the trend is
                        // current minus previous, null when either is null. TrendOk uses a lifted
                        // comparison, which is false when either side is null. The day rows use a
                        // null PercentWorkdaysWorked as the no-data signal, and for absent days a
                        // drop or no change counts as good.
                        Title = _translation.Mapper.GetValueOrDefault("attendance.userAttendance"),
                        Current = FormatDouble(
                            current.PercentWorkdaysWorked,
                            decimalSeparator, false, "%"),
                        CurrentUrl = GetAttendanceUrl(period.Current, baseUrl),
                        Previous = FormatDouble(
                            prev.PercentWorkdaysWorked,
                            decimalSeparator, false, "%"),
                        PreviousUrl = GetAttendanceUrl(period.Previous, baseUrl),
                        Trend = FormatDouble(
                            current.PercentWorkdaysWorked -
                            prev.PercentWorkdaysWorked,
                            decimalSeparator, true, "%"),
                        TrendOk = (
                            current.PercentWorkdaysWorked -
                            prev.PercentWorkdaysWorked) >= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("attendance.totalWorkdays"),
                        Current = current.PercentWorkdaysWorked is null ? null : FormatDays(
                            current.NoOfWorkDaysWorked,
                            false,
                            shortFormat: true),
                        CurrentUrl = GetAttendanceUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDays(
                            prev.NoOfWorkDaysWorked,
                            false,
                            shortFormat: true),
                        PreviousUrl = GetAttendanceUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(current.NoOfWorkDaysWorked -
                                         prev.NoOfWorkDaysWorked,
                                true,
                                shortFormat: true),
                        TrendOk = current.NoOfWorkDaysWorked -
                                  prev.NoOfWorkDaysWorked >= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("attendance.absentWorkdays"),
                        Current = current.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(current.NoOfWorkDaysNotWorked,
                                false,
                                shortFormat: true),
                        CurrentUrl = GetAttendanceUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(prev.NoOfWorkDaysNotWorked,
                                false,
                                shortFormat: true),
                        PreviousUrl = GetAttendanceUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(
                                current.NoOfWorkDaysNotWorked -
                                prev.NoOfWorkDaysNotWorked, true,
                                shortFormat: true),
                        TrendOk = current.NoOfWorkDaysNotWorked -
                                  prev.NoOfWorkDaysNotWorked <= 0
                    }
                }
            };
            return table;
        }

        /// <summary>
        /// Builds the work time table (Order 2). It always has total work hours; when expected work
        /// hours are enabled it adds the overtime percentage, total overtime and expected hours.
        /// Rows are then sorted by their Order, giving overtime percent (0), total overtime (1),
        /// total work hours (2) and expected hours (3).
        /// </summary>
        private MailTemplateTableViewModel GetWorktimeDetailsTable(MailPeriod period,
            DashboardViewModel current,
            DashboardViewModel prev)
        {
            var baseUrl = _appSettingsSnapshot.GetActualServerUrl();
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            // True when statistics durations should show as decimal hours; it is passed to every
            // FormatDuration call in this table.
            var isDecimalFormat = _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;

            var rows = new List<MailTemplateTableRowViewModel>();
            // Cells are null when the period's PercentWorkdaysWorked is null, which this file uses
            // as the marker for a period without data. Trend needs both periods to have data.
            rows.Add(new MailTemplateTableRowViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("emailMessage.totalWorkHours"),
                Current = current.PercentWorkdaysWorked is null ? null : FormatDuration(
                    current.ActualWorkTime,
                    decimalSeparator,
                    isDecimalFormat),
                CurrentUrl = GetTotalHoursUrl(period.Current, baseUrl),
                Previous = prev.PercentWorkdaysWorked is null ? null : FormatDuration(
                    prev.ActualWorkTime,
                    decimalSeparator,
                    isDecimalFormat),
                PreviousUrl = GetTotalHoursUrl(period.Previous, baseUrl),
                Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                    ? null
                    : FormatDuration(current.ActualWorkTime -
                                     prev.ActualWorkTime,
                        decimalSeparator,
                        isDecimalFormat,
                        true),
                TrendOk = (current.ActualWorkTime -
                           prev.ActualWorkTime) >= 0,
                Order = 2
            });

            // The three extra rows depend on expected work hours; without them there is nothing to
            // compare against.
            if (_appSettingsSnapshot.GetWorkTimeExpectedWorkHours().Enabled)
            {
                rows.AddRange(new[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // The overtime percentage is PercentHoursWorked minus 100, so 110 becomes
                        // "+10.0%" and 95 becomes "-5.0%". The trend compares the raw percentages,
                        // and any increase counts as good. The overtime rows show signs on both
                        // cells and trends, while expected hours show a sign only on the trend.
                        Title = _translation.Mapper.GetValueOrDefault("overtime.title") + " %",
                        Current =  current.PercentWorkdaysWorked is null ? null : FormatDouble(
                            current.PercentHoursWorked -
                            100,
                            decimalSeparator, true, "%"),
                        CurrentUrl = GetOvertimeUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDouble(
                            prev.PercentHoursWorked -
                            100,
                            decimalSeparator, true, "%"),
                        PreviousUrl = GetOvertimeUrl(period.Previous, baseUrl),
                        Trend =  current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDouble(current.PercentHoursWorked -
                                           prev.PercentHoursWorked, decimalSeparator, true, "%"),
                        TrendOk = (current.PercentHoursWorked -
                                   prev.PercentHoursWorked) >= 0,
                        Order = 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("overtime.totalOvertime"),
                        Current = current.PercentWorkdaysWorked is null ? null :FormatDuration(
                            current.Overtime,
                            decimalSeparator,
                            isDecimalFormat, true),
                        CurrentUrl = GetOvertimeUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDuration(
                            prev.Overtime,
                            decimalSeparator,
                            isDecimalFormat, true),
                        PreviousUrl = GetOvertimeUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDuration(current.Overtime -
                                             prev.Overtime,
                                decimalSeparator,
                                isDecimalFormat, true),
                        TrendOk = (current.Overtime -
                                   prev.Overtime) >= 0,
                        Order = 1
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("emailMessage.expectedWorkHours"),
                        Current = current.PercentWorkdaysWorked is null ? null : FormatDuration(
                            current.RequiredWorkTime,
                            decimalSeparator,
                            isDecimalFormat),
                        CurrentUrl = GetOvertimeUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDuration(
                            prev.RequiredWorkTime,
                            decimalSeparator,
                            isDecimalFormat),
                        PreviousUrl = GetOvertimeUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDuration(
                                current.RequiredWorkTime -
                                prev.RequiredWorkTime, decimalSeparator,
                                isDecimalFormat, true),
                        TrendOk = (current.RequiredWorkTime -
                                   prev.RequiredWorkTime) >= 0,
                        Order = 3
                    }
                });
            }

            // The table links to the overtime page and takes its rows in the sorted order
            // described above.
            return new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("dashboard.worktime"),
                TitleUrl = GetOvertimeUrl(period.Current, baseUrl),
                Period = GetPeriodName(period),
                Rows = rows.OrderBy(gm => gm.Order).ToArray(),
                Order = 2
            };
        }

        /// <summary>
        /// Builds the alerts table (Order 3) from days with too little work, late arrivals and
        /// early leaves, each row present only when its setting is enabled. With several users each
        /// count gets the number of affected users, and the sub-info lists the top users by days.
        /// </summary>
        private MailTemplateTableViewModel GetWorktimeAlertsTable(MailPeriod period,
            DashboardViewModel current,
            DashboardViewModel prev,
            bool isMultiUser)
        {
            // Rows are added in the fixed order work time, late arrival, early leave, and stay in
            // that order because this table does not sort them.
            var rows = new List<MailTemplateTableRowViewModel>();
            var requiredPresenceSettings = _appSettingsSnapshot.GetWorkTimeRequiredPresence();
            var expectedWorkHoursSettings = _appSettingsSnapshot.GetWorkTimeExpectedWorkHours();
            var dayStartShift = _appSettingsSnapshot.GetDayStartShift();
            var serverUrl = _appSettingsSnapshot.GetActualServerUrl();
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            bool isDecimalFormat =
                _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;
            // Selects the 24-hour or AM/PM form for the expected start and end times in the
            // subtitles.
            bool is24Hour =
                _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.H24;

            // The work-time row needs expected hours; its subtitle shows the expected daily
            // duration.
            if (expectedWorkHoursSettings.Enabled)
            {
                // The subtitle appears only when custom work time can be updated or no custom work
                // time entries exist; otherwise it is null. The expected hours are converted to
                // seconds and cast to long for FormatDuration. When a period has no data the whole
                // cell is null, because the user suffix is joined inside the non-null branch.
                // Fewer or equal days count as good.
                rows.Add(new MailTemplateTableRowViewModel
                {
                    Title = _translation.Mapper.GetValueOrDefault("overview.worktimeLessThanExpected"),
                    Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() ||
                               _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper()
                                   + ": " +
                               FormatDuration((long)expectedWorkHoursSettings.Hours.ExpectedWorkHoursToSeconds(), decimalSeparator, isDecimalFormat) : null,
                    Current = current.PercentWorkdaysWorked is null ? null : FormatDays(
                                      current.NoOfWorkedLessThanRequiredTimeDays,
                                      false, false)
                              + (isMultiUser ? " (" + FormatUser(current.NoOfWorkedLessThanRequiredTimeUsers) + ")" : ""),
                    CurrentSubInfo = isMultiUser
                        ? FormatUserNoOfDays(
                            current.WorkedLessThanRequiredTimeDaysByUsers)
                        : null,
                    CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                    Previous = prev.PercentWorkdaysWorked is null ? null : FormatDays(
                                       prev.NoOfWorkedLessThanRequiredTimeDays,
                                       false, false)
                               + (isMultiUser ? " (" + FormatUser(prev.NoOfWorkedLessThanRequiredTimeUsers) + ")" : ""),
                    PreviousSubInfo = isMultiUser
                        ? FormatUserNoOfDays(
                            prev.WorkedLessThanRequiredTimeDaysByUsers)
                        : null,
                    PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                    Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                        ? null
                        : FormatDays(
                            current.NoOfWorkedLessThanRequiredTimeDays -
                            prev.NoOfWorkedLessThanRequiredTimeDays,
                            true, true),
                    TrendOk = (current.NoOfWorkedLessThanRequiredTimeDays -
                               prev.NoOfWorkedLessThanRequiredTimeDays) <= 0,
                    AlignVertical = true
                });
            }

            // Late arrival and early leave rows exist only with required presence enabled.
            if (requiredPresenceSettings.Enabled)
            {
                rows.AddRange(new[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // Subtitles show the expected start or end of day after the day start
                        // shift, with the same visibility rule as the work-time row. Cells use the
                        // long day format with a user count in multi-user mode; trends use the
                        // short signed format. For both rows a drop or no change counts as good.
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.lateArrival"),
                        Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() ||
                                   _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0 ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() +
                                   ": " +
                                   FormatTime((long)requiredPresenceSettings
                                           .StartTimeOfDay
                                           .StartTimeSpanToSecondsWithDayStartShift(dayStartShift),
                                       is24Hour) : null,
                        Current = current.PercentWorkdaysWorked is null ? null : FormatDays(
                                          current.NoOfLateArrivalDays,
                                          false, false)
                                  + (isMultiUser ? " (" + FormatUser(current.NoOfLateArrivalUsers) + ")" : ""),
                        CurrentSubInfo = isMultiUser
                            ? FormatUserNoOfDays(current.LateArrivalDaysByUsers)
                            : null,
                        CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDays(
                                           prev.NoOfLateArrivalDays,
                                           false, false)
                                   + (isMultiUser ? " (" + FormatUser(prev.NoOfLateArrivalUsers) + ")" : ""),
                        PreviousSubInfo = isMultiUser
                            ? FormatUserNoOfDays(prev.LateArrivalDaysByUsers)
                            : null,
                        PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(current.NoOfLateArrivalDays -
                                         prev.NoOfLateArrivalDays, true, true),
                        TrendOk = (current.NoOfLateArrivalDays -
                                   prev.NoOfLateArrivalDays) <= 0,
                        AlignVertical = true
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.earlyLeave"),
                        Subtitle = _appSettingsSnapshot.CanUpdateWorkTimeCustomWorkTime() ||
                                   _appSettingsSnapshot.GetWorkTimeCustomWorkTime().Count == 0
                            ? _translation.Mapper.GetValueOrDefault("dashboard.expected").ToUpper() + ": " + FormatTime(
                                (long)requiredPresenceSettings.EndTimeOfDay
                                    .EndTimeSpanToSecondsWithDayStartShift(dayStartShift), is24Hour)
                            : null,
                        Current = current.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(current.NoOfEarlyLeaveDays,
                                  false, false) +
                              (isMultiUser ? " (" + FormatUser(current.NoOfEarlyLeaveUsers) + ")" : ""),
                        CurrentSubInfo = isMultiUser
                            ? FormatUserNoOfDays(current.EarlyLeaveDaysByUsers)
                            : null,
                        CurrentUrl = GetOvertimeUrl(period.Current, serverUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDays(
                                           prev.NoOfEarlyLeaveDays,
                                           false, false)
                                   + (isMultiUser ? " (" + FormatUser(prev.NoOfEarlyLeaveUsers) + ")" : ""),
                        PreviousSubInfo = isMultiUser
                            ? FormatUserNoOfDays(prev.EarlyLeaveDaysByUsers)
                            : null,
                        PreviousUrl = GetOvertimeUrl(period.Previous, serverUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDays(
                                current.NoOfEarlyLeaveDays -
                                prev.NoOfEarlyLeaveDays, true, true),
                        TrendOk = (current.NoOfEarlyLeaveDays -
                                   prev.NoOfEarlyLeaveDays) <= 0,
                        AlignVertical = true
                    }
                });
            }

            // The table links to the dashboard page rather than the overtime page its rows point
            // to.
            var table = new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("alerts.workTimeAlerts"),
                TitleUrl = GetDashboardUrl(period.Current, _appSettingsSnapshot.GetActualServerUrl()),
                Period = GetPeriodName(period),
                Rows = rows.ToArray(),
                Order = 3
            };
            return table;
        }

        /// <summary>
        /// Builds the average workday table (Order 4): average start, end, duration, active time,
        /// away time and interruptions. Start and end are clock times, and their trends are signed
        /// h:mm differences.
        /// </summary>
        private MailTemplateTableViewModel GetAverageWorkdayTable(
            MailPeriod period,
            DashboardViewModel current,
            DashboardViewModel prev)
        {
            var baseUrl = _appSettingsSnapshot.GetActualServerUrl();
            var is24Hour =
                _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.H24;
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            // The duration rows pass forceTimeFormat, so this setting only decides the
            // interruption row's form... and nothing else here, because every duration call forces
            // h:mm.
            var isDecimalFormat =
                _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() ==
                TimeSpanFormat.Decimal;
            // Sharing the avgWorkTime title with one of its rows is how the text is looked up; the
            // table links to the dashboard.
            var table = new MailTemplateTableViewModel
            {
                Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                TitleUrl = GetDashboardUrl(period.Current, baseUrl),
                Period = GetPeriodName(period),
                Order = 4,
                Rows = new[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // The start time trend is current minus previous in seconds, shown as
                        // h:mm: 30600 and 29700 give "+0:15". Starting earlier or at the same time
                        // counts as good, while a later end, a longer duration or more active time
                        // is good. Less away time and fewer interruptions are good. Active, away
                        // and interruptions are null for a period without data.
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgStartTime"),
                        Current = FormatTime(
                            current.AvgStartTime is null ? null : current.AvgStartTime,
                            is24Hour),
                        CurrentUrl = GetStartEndUrl(period.Current, baseUrl),
                        Previous = FormatTime(
                            prev.AvgStartTime is null ? null : prev.AvgStartTime,
                            is24Hour),
                        PreviousUrl =
                            GetStartEndUrl(period.Previous, baseUrl),
                        Trend = FormatDuration(
                            current.AvgStartTime is null || prev.AvgStartTime is null
                                ? null
                                : current.AvgStartTime -
                                  prev.AvgStartTime,
                            decimalSeparator,
                            isDecimalFormat,
                            true, true),
                        TrendOk = (current.AvgStartTime is null || prev.AvgStartTime is null
                                      ? null
                                      : current.AvgStartTime -
                                      prev.AvgStartTime) <= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgEndTime"),
                        Current = FormatTime(
                            current.AvgEndTime is null ? null : current.AvgEndTime,
                            is24Hour),
                        CurrentUrl = GetStartEndUrl(period.Current, baseUrl),
                        Previous = FormatTime(
                            prev.AvgEndTime is null ? null : prev.AvgEndTime,
                            is24Hour),
                        PreviousUrl =
                            GetStartEndUrl(period.Previous, baseUrl),
                        Trend = FormatDuration(
                            current.AvgEndTime is null || prev.AvgEndTime is null
                                ? null
                                : current.AvgEndTime -
                                  prev.AvgEndTime,
                            decimalSeparator,
                            isDecimalFormat,
                            true, true),
                        TrendOk = (current.AvgEndTime is null || prev.AvgEndTime is null
                                      ? null
                                      : current.AvgEndTime -
                                      prev.AvgEndTime) >= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("startEnd.avgWorkTime"),
                        Current = FormatDuration(
                            current.AvgDuration is null ? null : current.AvgDuration,
                            decimalSeparator,
                            isDecimalFormat, false, true),
                        CurrentUrl = GetStartEndUrl(period.Current, baseUrl),
                        Previous = FormatDuration(
                            prev.AvgDuration is null ? null : prev.AvgDuration,
                            decimalSeparator,
                            isDecimalFormat, false, true),
                        PreviousUrl =
                            GetStartEndUrl(period.Previous, baseUrl),
                        Trend = FormatDuration(
                            current.AvgDuration is null || prev.AvgDuration is null
                                ? null
                                : current.AvgDuration -
                                  prev.AvgDuration,
                            decimalSeparator,
                            isDecimalFormat,
                            true, true),
                        TrendOk = (current.AvgDuration is null || prev.AvgDuration is null
                                      ? null
                                      : current.AvgDuration -
                                      prev.AvgDuration) >= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("usage.avgActive"),
                        Current = current.PercentWorkdaysWorked is null ? null : FormatDuration(
                            current.AvgActive is null ? null : current.AvgActive,
                            decimalSeparator, isDecimalFormat, false, true),
                        CurrentUrl = GetUsageUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDuration(
                            prev.AvgActive is null ? null : prev.AvgActive,
                            decimalSeparator, isDecimalFormat, false, true),
                        PreviousUrl = GetUsageUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDuration(
                                current.AvgActive is null || prev.AvgActive is null
                                    ? null
                                    : current.AvgActive -
                                      prev.AvgActive,
                                decimalSeparator, isDecimalFormat, true, true),
                        TrendOk = (current.AvgActive is null || prev.AvgActive is null
                                      ? null
                                      : current.AvgActive -
                                      prev.AvgActive) >= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("usage.avgAway"),
                        Current = current.PercentWorkdaysWorked is null ? null : FormatDuration(
                            current.AvgAway is null ? null : current.AvgAway,
                            decimalSeparator, isDecimalFormat, false, true),
                        CurrentUrl = GetUsageUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDuration(
                            prev.AvgAway is null ? null : prev.AvgAway,
                            decimalSeparator, isDecimalFormat, false, true),
                        PreviousUrl = GetUsageUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDuration(
                                current.AvgAway is null || prev.AvgAway is null
                                    ? null
                                    : current.AvgAway -
                                      prev.AvgAway, decimalSeparator,
                                isDecimalFormat, true, true),
                        TrendOk = (current.AvgAway is null || prev.AvgAway is null
                                      ? null
                                      : current.AvgAway -
                                      prev.AvgAway) <= 0
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("usage.avgInterruptions"),
                        Current = current.PercentWorkdaysWorked is null ? null : FormatDouble(
                            current.AvgNoOfInteruptions, decimalSeparator),
                        CurrentUrl = GetUsageUrl(period.Current, baseUrl),
                        Previous = prev.PercentWorkdaysWorked is null ? null : FormatDouble(
                            prev.AvgNoOfInteruptions, decimalSeparator),
                        PreviousUrl = GetUsageUrl(period.Previous, baseUrl),
                        Trend = current.PercentWorkdaysWorked is null || prev.PercentWorkdaysWorked is null
                            ? null
                            : FormatDouble(current.AvgNoOfInteruptions -
                                           prev.AvgNoOfInteruptions, decimalSeparator,
                                true),
                        TrendOk = (current.AvgNoOfInteruptions -
                                   prev.AvgNoOfInteruptions) <= 0
                    }
                }
            };
            // Every row here has a trend, and any null input gives a null trend and a false
            // TrendOk.
            return table;
        }

        /// <summary>
        /// Builds the top achievers table (Order 5) with trends turned off. It shows the name and
        /// value of the person with the most work time, the least away time, the earliest start and
        /// the latest leaving time, for each period.
        /// </summary>
        private MailTemplateTableViewModel GetTopAchieversTable(
            MailPeriod period,
            DashboardViewModel current,
            DashboardViewModel prev)
        {
            var baseUrl = _appSettingsSnapshot.GetActualServerUrl();
            var is24Hour =
                _appSettingsSnapshot.GetDisplayHourFormat() == DisplayHourFormat.H24;
            var decimalSeparator = _appSettingsSnapshot.GetDisplayDecimalSeparator();
            var isDecimalFormat =
                _appSettingsSnapshot.GetDisplayStatisticsTimeSpanFormat() ==
                TimeSpanFormat.Decimal;

            // TrendEnabled is false, so no row fills Trend or TrendOk; names from different
            // periods cannot be compared.
            var table = new MailTemplateTableViewModel
            {
                TrendEnabled = false,
                Title = _translation.Mapper.GetValueOrDefault("dashboard.topAchivers"),
                TitleUrl = GetDashboardUrl(period.Current, baseUrl),
                Period = GetPeriodName(period),
                Order = 5,
                Rows = new[]
                {
                    new MailTemplateTableRowViewModel
                    {
                        // Each sub-info array always has one element, which is null when the
                        // period has no such person, because the null-conditional value passes
                        // null to the formatter. Durations use the display format, and the
                        // earliest and latest times use the clock format.
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.mostOnTheJob"),
                        Current = current.MostOnTheJob?.Name,
                        CurrentSubInfo = new[]
                        {
                            FormatDuration(current.MostOnTheJob?.Value, decimalSeparator, isDecimalFormat)
                        },
                        CurrentUrl = GetTotalHoursUrl(period.Current, baseUrl),
                        Previous = prev.MostOnTheJob?.Name,
                        PreviousSubInfo = new[]
                        {
                            FormatDuration(prev.MostOnTheJob?.Value, decimalSeparator, isDecimalFormat)
                        },
                        PreviousUrl = GetTotalHoursUrl(period.Previous, baseUrl)
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.leastIdle"),
                        Current = current.LeastAway?.Name,
                        CurrentSubInfo = new[]
                        {
                            FormatDuration(current.LeastAway?.Value, decimalSeparator, isDecimalFormat)
                        },
                        CurrentUrl = GetUsageUrl(period.Current, baseUrl),
                        Previous = prev.LeastAway?.Name,
                        PreviousSubInfo = new[]
                        {
                            FormatDuration(prev.LeastAway?.Value, decimalSeparator, isDecimalFormat)
                        },
                        PreviousUrl = GetUsageUrl(period.Previous, baseUrl)
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.earliestPerson"),
                        Current = current.EarliestPerson?.Name,
                        CurrentSubInfo = new[]
                        {
                            FormatTime(current.EarliestPerson?.Value, is24Hour)
                        },
                        CurrentUrl = GetStartEndUrl(period.Current, baseUrl),
                        Previous = prev.EarliestPerson?.Name,
                        PreviousSubInfo = new[]
                        {
                            FormatTime(prev.EarliestPerson?.Value, is24Hour)
                        },
                        PreviousUrl = GetStartEndUrl(period.Previous, baseUrl)
                    },
                    new MailTemplateTableRowViewModel
                    {
                        Title = _translation.Mapper.GetValueOrDefault("dashboard.latestToGoHome"),
                        Current = current.LatestToGoHome?.Name,
                        CurrentSubInfo = new[]
                        {
                            FormatTime(current.LatestToGoHome?.Value, is24Hour)
                        },
                        CurrentUrl = GetStartEndUrl(period.Current, baseUrl),
                        Previous = prev.LatestToGoHome?.Name,
                        PreviousSubInfo = new[]
                        {
                            FormatTime(prev.LatestToGoHome?.Value, is24Hour)
                        },
                        PreviousUrl = GetStartEndUrl(period.Previous, baseUrl)
                    }
                }
            };
            // The rows are kept in the order written.
            return table;
        }
    }
}
