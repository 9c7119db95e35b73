/*
 * Builds the per-user view models for timeline pages: each user has a list of environments
 * (devices or the server), and each environment has an ordered list of timelines.
 * GetUserEnvironmentsAsync drives the main path. It loads the website timelines and keeps those
 * that analytics reports for the requested team or users. It maps them to private ViewTimeline
 * records and may add synthetic productivity timelines. It then joins view properties and saved
 * environment order, and groups and sorts the result. The rest of the class prunes archived users
 * with no data on a date, checks whether productivity is available, names devices and lays
 * activities out in rows. The translation loaded in the constructor is shared by environment
 * naming and the server label.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

public class TimelinesViewHelper
{
    /// <summary>
    /// Used three ways: as the EnvironmentType and properties-key type of the synthetic
    /// productivity timelines, and as the schema name callers can request.
    /// </summary>
    private const string ProductivityTimelineType = "Productivity";

    private readonly AnalyticsService _analyticsService;
    private readonly GlobalAppSettings _appSettings;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ICategoryDatabase _categoryDatabase;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineViewPropertiesReader _timelineViewPropertiesReader;
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;

    /// <summary>
    /// Set once by Init during construction and only read afterwards, when naming environments and
    /// when adding the server suffix in GetDeviceName.
    /// </summary>
    private Translation _translation;

    public TimelinesViewHelper(
        TimelinesHandlerHelper timelinesHandlerHelper,
        AnalyticsService analyticsService,
        GlobalAppSettings appSettings,
        ScreenshotsDatabase screenshotsDatabase,
        ICategoryDatabase categoryDatabase,
        IActivityReportDatabase activityReportDatabase,
        ITimelineService timelineService,
        IUserDatabase userDatabase,
        TranslationCache translationCache,
        ITimelineViewPropertiesReader timelineViewPropertiesReader)
    {
        _analyticsService = analyticsService;
        _appSettings = appSettings;
        _screenshotsDatabase = screenshotsDatabase;
        _categoryDatabase = categoryDatabase;
        _activityReportDatabase = activityReportDatabase;
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _timelineViewPropertiesReader = timelineViewPropertiesReader;
        _timelinesHandlerHelper = timelinesHandlerHelper;

        // Blocks until the translation has loaded, so _translation is set before any other member
        // can run.
        this.Init(translationCache).Wait();
    }

    private async Task Init(TranslationCache cache)
    {
        // Stores the translation the cache returns; later lookups go through its Mapper
        // dictionary.
        Translation translation = await cache.GetTranslationAsync(false, CancellationToken.None).ConfigureAwait(false);
        _translation = translation;
    }

    private async Task<Timeline[]> GetTimelinesAsync(GetTimelinesResult timelinesResult, int? teamId, string[] userIds, Dictionary<string, TimelineEnvironment> environmentByEnvironmentId, CancellationToken cancellationToken)
    {
        // Asks analytics which timelines belong to the team or users, then keeps only the website
        // timelines whose key is in that set and whose environment is a key of
        // environmentByEnvironmentId.
        CommonReportTimeline[] reportTimelines = await _analyticsService.GetTimelinesAsync(null, teamId, userIds, cancellationToken).ConfigureAwait(false);

        var timelineKeys = reportTimelines.Select(t => t.TimelineKey).ToHashSet();
        var timelines = timelinesResult.Timelines.Where(t => timelineKeys.Contains(t.TimelineKey) && environmentByEnvironmentId.ContainsKey(t.EnvironmentId) );
        
        return timelines.ToArray();
    }

    public async Task<bool> CheckForNewTimelines(string[] existingTimelineKeys, int userId, bool asAnotherUser, CancellationToken cancellationToken)
    {
        // Uses the same settings as the timelines page (user-defined order, timelines-view
        // filter), so the keys compared are the ones that page would show.
        UserDetailsViewModel[] users = await GetUserEnvironmentsAsync(timelineSchemas: null, null, userIds: new[] { userId.ToString() }, userDefinedOrder: true, asAnotherUser, isTimelinesView: true, cancellationToken).ConfigureAwait(false);
        
        var timelineKeys = users.SelectMany(u => u.Environments.Where(e => e.IsVisible).SelectMany(e => e.Timelines.Where(t => t.TimelineKey != null).Select(t => t.TimelineKey)));
        // True if any visible environment has a non-null timeline key that the caller does not
        // already have; for example, existing ["a"] with visible keys ["a","b"] gives true.
        return timelineKeys.Any(tk => !existingTimelineKeys.Contains(tk));
    }

    public async Task<PersonalTimelinesResult> GetPersonalTimelineResultAsync(
        string userId,
        bool asAnotherUser,
        DayStartShift dayStartShift,
        CancellationToken cancellationToken)
    {
        UserDetailsViewModel[] users = await GetUserEnvironmentsAsync(timelineSchemas: null, null, userIds: new[] { userId }, userDefinedOrder: true, asAnotherUser, isTimelinesView: true, cancellationToken).ConfigureAwait(false);
        
        return new PersonalTimelinesResult
        {
            Users = users,
            ShiftDayStart = dayStartShift,
            ServerTimelineExists = users.SelectMany(u => u.Environments).Any(e => e.EnvironmentType == "Server"),
        };
    }

    public async Task<UserDetailsViewModel[]> GetUserEnvironmentsAsync(
        string[] timelineSchemas,
        int? teamId,
        string[] userIds,
        bool userDefinedOrder,
        bool asAnotherUser,
        bool isTimelinesView,
        CancellationToken cancellationToken)
    {
        // A single snapshot feeds the server environment id, the saved environment order and the
        // productivity check, so all three read the same settings.
        IGlobalAppSettingsSnapshot snapshot = _appSettings.GetSnapshot();
        
        var timelinesResult = await _timelinesHandlerHelper.GetTimelinesForWebsiteAsync(null, false, null, null, cancellationToken).ConfigureAwait(false);

        // ToDictionary throws if two website environments share an EnvironmentId.
        var environmentByEnvironmentId = timelinesResult.TimelineEnvironments.ToDictionary(x => x.Environment.EnvironmentId);
        
        var timelines = await GetTimelinesAsync(timelinesResult, teamId, userIds, environmentByEnvironmentId, cancellationToken).ConfigureAwait(false);
        var screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken);
        // Lets each environment report HasScreenshots without querying per environment.
        var environmentIdsWithScreenshots = screenshotDocuments.Select(s => s.EnvironmentId).ToHashSet();

        // Null unless userDefinedOrder is set and a saved display exists; the grouping below
        // checks for null before each lookup.
        var environmentSettingsById = GetEnvironmentSettingsById(userIds, userDefinedOrder, asAnotherUser, snapshot);

        var serverEnvironmentId = snapshot.GetEnvironmentEnvironmentId();
        // A null or empty timelineSchemas keeps every timeline; otherwise only timelines whose
        // schema type name is listed are kept.
        IEnumerable<ViewTimeline> viewTimelines = timelines
            .Where(t => timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains(t.Schema.Type.Name) )
            .Select(t => new ViewTimeline(t.TimelineKey, t.OwnerId, t.IsTimelinePrivate(), t.EnvironmentId == serverEnvironmentId ? "Server" : "Device", new TimelineViewPropertiesKey(t.EnvironmentId, t.Schema.Type.Name)) );
        
        // This test accepts only a null list, not an empty one, so an empty array keeps all
        // regular timelines but adds no productivity ones. A productivity timeline is built per
        // owner from that owner's application and document timelines; owner 7 with keys k1 and k2
        // gets key "productivity;k1,k2". Its properties key has a null environment id, so it has
        // no Environment and takes its name from translation.
        if ((timelineSchemas == null || timelineSchemas.Contains(ProductivityTimelineType)) && await IsProductivityDefinedAsync(snapshot, cancellationToken))
        {
            // Productivity timelines.
            viewTimelines = viewTimelines.Concat(
                timelines
                    .Where(t => t.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Application.Type.Name, ChangeLogSchemas.Document.Type.Name))
                    .GroupBy(t => t.OwnerId)
                    .Select(g => new ViewTimeline("productivity;"+string.Join(",", g.Select(t => t.TimelineKey)), g.Key, false, ProductivityTimelineType, new TimelineViewPropertiesKey(null, ProductivityTimelineType)))
            );
        }

        // Each timeline is paired with its environment and timeline view properties, and timelines
        // not shown on the timelines view are dropped when isTimelinesView is set. Results are
        // grouped by owner, then by environment, type, saved settings, name and display order.
        // Environments sort by property DisplayOrder, then by saved order, with missing values
        // last via int.MaxValue. An environment is visible when it has no saved visibility or that
        // value equals Visible.
        return viewTimelines
            .Select(t => new
            {
                ViewTimeline = t,
                EnvironmentProperties = _timelineViewPropertiesReader.GetEnvironmentViewProperties(t.PropertiesKey),
                TimelineProperties = _timelineViewPropertiesReader.GetTimelineViewProperties(t.PropertiesKey),
                Environment = t.PropertiesKey.EnvironmentId == null ? null : environmentByEnvironmentId.GetValueOrDefault(t.PropertiesKey.EnvironmentId),
            })
            .Where(tx => !isTimelinesView || tx.TimelineProperties.ShowOnTimelinesView)
            .GroupBy(tx => tx.ViewTimeline.OwnerId)
            .Select(usr => new UserDetailsViewModel
            {
                DisplayName = timelinesResult.Users[usr.Key].DisplayName,
                Environments = usr
                    .GroupBy(tx => new
                    {
                        tx.Environment,
                        tx.ViewTimeline.EnvironmentType,
                        EnvironmentSettings = environmentSettingsById != null && tx.ViewTimeline.PropertiesKey.EnvironmentId != null ? environmentSettingsById.GetValueOrDefault(tx.ViewTimeline.PropertiesKey.EnvironmentId) :  null,
                        EnvironmentName = tx.EnvironmentProperties.NameTranslationKey == null && tx.ViewTimeline.PropertiesKey.EnvironmentId != null ? tx.Environment?.DeviceDisplayName : _translation.Mapper.GetValueOrDefault(tx.EnvironmentProperties.NameTranslationKey),
                        tx.EnvironmentProperties.DisplayOrder,
                    })
                    .OrderBy(env => env.Key.DisplayOrder ?? int.MaxValue)
                    .ThenBy(env => env.Key.EnvironmentSettings?.Order ?? int.MaxValue)
                    .Select(env => new EnvironmentDetailsViewModel
                    {
                        EnvironmentId = env.Key.Environment?.Environment.EnvironmentId,
                        DeviceName = env.Key.EnvironmentName,
                        OperatingSystemName = env.Key.Environment?.Environment.OperatingSystemName,
                        EnvironmentType = env.Key.EnvironmentType,
                        IsVisible =
                            env.Key.EnvironmentSettings?.Visibility == null ||
                            env.Key.EnvironmentSettings?.Visibility == EnvironmentVisibility.Visible,
                        HasScreenshots = env.Key.Environment?.Environment.EnvironmentId != null && environmentIdsWithScreenshots.Contains(env.Key.Environment?.Environment.EnvironmentId),
                        Timelines = env
                            .OrderBy(tim => tim.TimelineProperties.DisplayOrder)
                            .Select(tim => new TimelineDetailsViewModel(
                                tim.ViewTimeline.TimelineKey,
                                tim.ViewTimeline.PropertiesKey.TimelineType,
                                GetTimelineTypeDisplayName(tim.ViewTimeline.PropertiesKey.TimelineType),
                                tim.ViewTimeline.IsPrivate,
                                null, null, null)).ToArray(),
                    })
                    .ToArray(),
            }).ToArray();
    }

    /// <summary>
    /// Maps each saved environment id to its position in the saved list and its visibility; for a
    /// saved list [envA, envB] this gives envA→0 and envB→1.
    /// </summary>
    private static Dictionary<string, EnvironmentSettings> GetEnvironmentSettingsById(string[] userIds, bool userDefinedOrder, bool asAnotherUser, IGlobalAppSettingsSnapshot snapshot)
    {
        if (userDefinedOrder)
        {
            // For another user, userIds must hold exactly one id, which is parsed as an int to
            // find that user's saved order; otherwise the caller's own environments are used.
            var environments = !asAnotherUser
                ? snapshot.GetEnvironmentDisplay()?.Environments
                : snapshot.GetEnvironmentDisplay()?
                    .OtherUsers?
                    .SingleOrDefault(e => e.UserId == userIds.Single().AsInt32())?.SaveDeviceOrderViewModel;

            // The order comes from the index overload of Select, and ToDictionary throws if an
            // environment id appears twice in the saved list.
            return environments?.Select((environment, order) => (environment, order))
                .ToDictionary(x => x.environment.EnvironmentId,
                    x => new EnvironmentSettings(x.order, x.environment.Visibility));
        }

        return null;
    }

    /// <summary>
    /// Collects every timeline key in the models, asks which belong to archived users and have no
    /// data on the date, then prunes those keys from the models.
    /// </summary>
    public async Task<UserDetailsViewModel[]> FilterOutArchivedUsersWithNoDataAsync(UserDetailsViewModel[] userViewModels, DateOnly date, CancellationToken cancellationToken = default)
    {
        if (!userViewModels.Any())
        {
            return userViewModels;
        }

        var timelineKeys = userViewModels.SelectMany(u => u.Environments)
            .SelectMany(e => e.Timelines)
            .Select(t => t.TimelineKey)
            .ToHashSet();

        // The async stream is drained into a set, so the pruning below can test each key with a
        // single lookup.
        var archivedTimelineKeysWithNoData = await GetArchivedTimelinesWithNoDataAsync(timelineKeys, date, cancellationToken)
            .Select(t => t.TimelineKey)
            .ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        return FilterOutArchivedUsersWithNoData(userViewModels, archivedTimelineKeysWithNoData);
    }

    /// <summary>
    /// Yields timelines among the given keys that are owned by archived users and have no activity
    /// covering the date. It stops early when there are no keys, no archived users or no matching
    /// timelines.
    /// </summary>
    private async IAsyncEnumerable<Timeline> GetArchivedTimelinesWithNoDataAsync(
        IReadOnlySet<string> timelineKeys, DateOnly date, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!timelineKeys.Any())
        {
            yield break;
        }

        // Activity times are turned into dates using the configured day-start shift, so the date
        // test matches how days are split elsewhere.
        var dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();

        var archivedUserByUserId = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .Where(u => u.ActiveStatus == UserStatus.Archived)
            .ToDictionary(u => u.UserId);

        if (!archivedUserByUserId.Any())
        {
            yield break;
        }

        // Keyed by PublishKey because activity summaries identify timelines by publish key;
        // duplicate publish keys would throw.
        var archivedUsersTimelineByPublishKey = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => archivedUserByUserId.ContainsKey(t.OwnerId) && timelineKeys.Contains(t.TimelineKey))
            .ToDictionary(t => t.PublishKey);

        if (!archivedUsersTimelineByPublishKey.Any())
        {
            yield break;
        }

        // Strategy: Look for the timeline without activity for the given date.
        var activitySummaries = _activityReportDatabase.GetTimelineActivitySummaries(archivedUsersTimelineByPublishKey.Keys.ToArray(), cancellationToken)
            .Where(t => date < t.FirstActivityStartTime.ShiftedStartDate(dayStartShift)
                || date > t.LastActivityEndTime.ShiftedEndDate(dayStartShift))
            .Select(t => archivedUsersTimelineByPublishKey[t.TimelinePublishKey]);

        // A summary counts as no data when the date is before the shifted date of its first
        // activity or after the shifted date of its last. If activity runs from day D to day E,
        // any date from D to E counts as having data, even a day with no activity.
        await foreach (Timeline timeline in activitySummaries.ConfigureAwait(false))
        {
            yield return timeline;
        }
    }

    /// <summary>
    /// Changes the given models in place by reassigning their Timelines and Environments arrays. An
    /// environment is dropped only when all its timelines were removed, and a user only when all
    /// their environments were.
    /// </summary>
    private UserDetailsViewModel[] FilterOutArchivedUsersWithNoData(
        UserDetailsViewModel[] userViewModels, IReadOnlySet<string> archivedTimelineKeysWithNoData)
    {
        if (!archivedTimelineKeysWithNoData.Any())
        {
            return userViewModels;
        }

        HashSet<UserDetailsViewModel> usersToRemove = null;
        foreach (var user in userViewModels)
        {
            HashSet<EnvironmentDetailsViewModel> environmentsToRemove = null;
            foreach (var environment in user.Environments)
            {
                // Environments with no archived-no-data keys are left unchanged, and their arrays
                // are not rebuilt.
                if (environment.Timelines.Any(t => archivedTimelineKeysWithNoData.Contains(t.TimelineKey)))
                {
                    environment.Timelines = environment.Timelines.Where(t => !archivedTimelineKeysWithNoData.Contains(t.TimelineKey)).ToArray();
                    if (!environment.Timelines.Any())
                    {
                        (environmentsToRemove ??= new HashSet<EnvironmentDetailsViewModel>()).Add(environment);
                    }
                }
            }

            // Sets are created only when something is removed, so the common case allocates
            // nothing.
            if (environmentsToRemove != null)
            {
                user.Environments = user.Environments.Where(e => !environmentsToRemove.Contains(e)).ToArray();
                if (!user.Environments.Any())
                {
                    (usersToRemove ??= new HashSet<UserDetailsViewModel>()).Add(user);
                }
            }
        }

        if (usersToRemove != null)
        {
            // A new array is returned only when users were removed; otherwise the original array
            // goes back.
            userViewModels = userViewModels.Where(u => !usersToRemove.Contains(u)).ToArray();
        }

        return userViewModels;
    }

    /// <summary>
    /// Takes a fresh settings snapshot for callers outside GetUserEnvironmentsAsync.
    /// </summary>
    public Task<bool> IsProductivityDefinedAsync(CancellationToken cancellationToken) => IsProductivityDefinedAsync(_appSettings.GetSnapshot(), cancellationToken);

    private async Task<bool> IsProductivityDefinedAsync(IGlobalAppSettingsSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Productivity counts as defined only when custom categories are off and at least one
        // default category has a category group.
        if (snapshot.GetGeneralCustomCategoriesEnabled())
        {
            return false;
        }

        foreach (DefaultCategory category in DefaultCategories.Get())
        {
            // Default categories are queried one at a time, and the loop returns at the first one
            // that has groups.
            CategoryGroup[] groups = await _categoryDatabase.GetCategoryGroupsAsync(category.Name, cancellationToken).ConfigureAwait(false);
            if (groups.Any())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to the raw schema type name when no display name is registered.
    /// </summary>
    public static string GetTimelineTypeName(Timeline timeline) => ChangeLogSchemas.GetDisplayName(timeline.Schema.Type.Name) ?? timeline.Schema.Type.Name;

    public static string GetTimelineTypeDisplayName(string typeName) => ChangeLogSchemas.GetDisplayName(typeName) ?? typeName;

    /// <remarks>May rely on <see cref="Timeline.GetDeviceDisplayName"/>.</remarks>
    public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
    {
        // The timeline environment is looked up only when the timeline has an EnvironmentId;
        // otherwise null is passed to GetDeviceDisplayName.
        return GetDeviceName(timeline, deviceInfo, () => timeline.GetDeviceDisplayName(timeline.EnvironmentId is null ? null : getTimelineEnvironment(timeline.EnvironmentId)));
    }

    public string GetDeviceSystemName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
    {
        // Uses the environment's DeviceSystemName in place of the display name, and the same
        // server suffix rule applies.
        return GetDeviceName(timeline, deviceInfo, () => timeline.EnvironmentId is not null ? getTimelineEnvironment(timeline.EnvironmentId).Environment.DeviceSystemName : null);
    }

    /// <summary>
    /// Compares the timeline's environment with the environment in the device info.
    /// </summary>
    public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string> getDeviceName) => GetDeviceName(timeline.EnvironmentId, deviceInfo.EnvironmentId, getDeviceName);

    public string GetDeviceName(string timelineEnvironmentId, string deviceEnvironmentId, Func<string> getDeviceName)
    {
        // getDeviceName is called exactly once on either path.
        if (timelineEnvironmentId != deviceEnvironmentId)
        {
            return getDeviceName();
        }

        // When both ids match, the translated server label is added in parentheses; device "Box"
        // becomes "Box (label)".
        return getDeviceName() + $" ({_translation.Mapper.GetValueOrDefault("administration.deployment.server")})";
    }

    /// <summary>
    /// Sets each activity's Row in place. Activities are taken in start-time order, and each is
    /// placed on the first row the calculator reports as empty at its start. Its end time is then
    /// recorded on that row so later activities see it.
    /// </summary>
    public static void AssignActivityRows(TimelineDetailsActivityViewModel[] activities)
    {
        var calculator = new ActivityRowCalculator();
        foreach (var activity in activities.OrderBy(r => r.StartTime))
        {
            var rowToPaintOnto = calculator.GetFirstEmptyRow(activity.StartTime);
            activity.Row = rowToPaintOnto;

            calculator.Add(rowToPaintOnto, activity.EndTime);
        }
    }

    public static string GetTagName(IEnumerable<ReportGroup> groups)
        => TagUtil.GetDisplayName(groups.Select(g => g.Key));

    public static bool IsTagBillable(IEnumerable<ReportGroup> groups)
        => groups.Any(x => x.Key.Equals(TagLabels.Billable));

    /// <summary>
    /// PropertiesKey holds the environment id and timeline type used to look up view properties;
    /// its environment id is null for productivity timelines.
    /// </summary>
    record ViewTimeline(string TimelineKey, int OwnerId, bool IsPrivate, string EnvironmentType, TimelineViewPropertiesKey PropertiesKey);
    /// <summary>
    /// Order is the position in the saved list, and Visibility is compared with
    /// EnvironmentVisibility.Visible to set IsVisible.
    /// </summary>
    record EnvironmentSettings(int Order, string Visibility);
}
