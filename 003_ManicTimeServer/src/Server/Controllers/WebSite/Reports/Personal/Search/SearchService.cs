/*
 * Runs a user's activity searches over their published timelines and applies bulk actions to the
 * matches: paging results, exporting them, deleting them and tagging them. Every action first
 * picks timelines through GetTimelinesAsync and then streams activities through the private
 * EnumerateAsync, which can drop activities already covered by tags. Writes go through
 * ExecuteWithRetry, which hands back an updated Timeline. Each later chunk or day batch starts
 * from that returned timeline, so writes on one timeline must run in sequence.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.Exporter;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Searching;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>
/// Holds no mutable state of its own; each public method reads the timeline list again and works
/// only on the timelines that method selects.
/// </summary>
public class SearchService
{
    private readonly ActivitySearcher _activitySearcher;
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ActivityExporterService _activitySearchExporterService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ActivityService _activityService;
    private readonly ReportService _reportService;
    private readonly IUserDatabase _userDatabase;
    private readonly TagService _tagService;
    private readonly TimelinesViewHelper _timelinesViewHelper;

    public SearchService(ActivitySearcher activitySearcher,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentCache,
        GlobalAppSettings globalAppSettings,
        ActivityService activityService,
        ReportService reportService,
        TagService tagService,
        IUserDatabase userDatabase,
        ServerTagTimelineService serverTagTimelineService,
        ActivityExporterService activitySearchExporterService,
        TimelinesViewHelper timelinesViewHelper)
    {
        _activitySearcher = activitySearcher;
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentCache;
        _globalAppSettings = globalAppSettings;
        _activityService = activityService;
        _reportService = reportService;
        _tagService = tagService;
        _userDatabase = userDatabase;
        _serverTagTimelineService = serverTagTimelineService;
        _activitySearchExporterService = activitySearchExporterService;
        _timelinesViewHelper = timelinesViewHelper;
    }

    /// <summary>
    /// Descending end-time order matters for paging: the next page starts from the end time where
    /// this page stopped. When waitForReports is set, each timeline's activity report is awaited in
    /// turn, with up to five seconds per timeline, so the wait can grow with the number of
    /// timelines.
    /// </summary>
    public async Task<SearchResult> SearchAsync(SearchQuery query, bool waitForReports, CancellationToken cancellationToken)
    {
        DateTime? nextFromTime = null;
        var activities = new List<ActivityReportActivity>();
        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        if (waitForReports)
        {
            foreach (var timeline in timelines)
            {
                await _reportService.WaitForReportAsync(
                    "Activity",
                    timeline.PublishKey,
                    timeline.GetLastChangeId(),
                    TimeSpan.FromSeconds(5),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        // MaxCount is cleared for the inner stream so the cap is applied here and no tie gets cut
        // off. With a null MaxCount the comparison is always false, and every match ends up on one
        // page.
        await foreach (var activity in EnumerateAsync(query with { MaxCount = null }, timelines, order, cancellationToken).ConfigureAwait(false))
        {
            // Going over MaxCount is allowed while end times stay equal, so tied activities land
            // on the same page. Example: MaxCount 2 and end times 10:00, 9:00, 9:00, 8:00 keeps
            // the first three and stops at 8:00.
            if (activities.Count >= query.MaxCount &&
                activities.LastOrDefault()?.EndTime != activity.EndTime)
            {
                nextFromTime = activity.EndTime.DateTime;
                break;
            }

            activities.Add(activity);
        }

        // The next page repeats the query, with both ToTime and MaxEndTime set to the end time of
        // the first activity left out. In the example above that is 8:00. When the stream ran out,
        // no next page is returned.
        SearchQuery? nextPageQuery =
            nextFromTime != null
            ? query with { ToTime = nextFromTime, MaxEndTime = nextFromTime }
            : null;

        return new SearchResult(activities.ToArray(), nextPageQuery);
    }

    /// <summary>
    /// Fills search form options from the user's published timelines: distinct timeline type names
    /// sorted alphabetically, the devices those timelines come from, and whether the server's own
    /// environment is among them.
    /// </summary>
    public async Task<SearchParameters> GetSearchParametersAsync(int userId, CancellationToken cancellationToken)
    {
        var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var timelines = allTimelines.Where(a => a.OwnerId == userId && a.PublicChangeLog != null).ToArray();
        var (environments, hasCurrentDevice) = await GetDevicesAsync(timelines.Select(a => a.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);

        return new SearchParameters(
            timelines.Select(a => a.Schema.Type.Name).Distinct().OrderBy(a => a).ToArray(),
            environments.Select(a => a.Value).ToArray(),
            hasCurrentDevice);
    }

    /// <summary>
    /// Writes the header, then one row per matching activity. It stops early once the exporter
    /// returns false.
    /// </summary>
    public async Task ExportAsync(
        SearchQuery query,
        ExportType exportType,
        string fileName,
        CancellationToken cancellationToken)
    {
        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);
        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);
        var (environments, _) = await GetDevicesAsync(timelines.Select(a => a.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);

        await using var exporter = await _activitySearchExporterService.OpenAsync(
            _globalAppSettings.GetSnapshot().GetExportSettings(),
            fileName,
            exportType,
            query.TimelineType,
            (timelines.FirstOrDefault()?.Schema ?? ChangeLogSchemas.Get(query.TimelineType))?.Type.BaseType?.Name ?? string.Empty,
            true,
            cancellationToken).ConfigureAwait(false);

        await exporter.ExportHeaderAsync(cancellationToken);

        await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
        {
            var canContinue = await ExportActivityAsync(exporter, query, timelines, environments, activity, cancellationToken).ConfigureAwait(false);
            if (!canContinue)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Picks the device name from the query's environment when one is given. Otherwise it uses the
    /// environment of the single timeline whose publish key matches the activity. Single throws if
    /// zero or several timelines match, and the dictionary lookup throws if that environment was
    /// not loaded.
    /// </summary>
    private async Task<bool> ExportActivityAsync(ActivityExporter exporter,
        SearchQuery query,
        Timeline[] timelines,
        Dictionary<string, SearchEnvironment> environments,
        ActivityReportActivity activity,
        CancellationToken cancellationToken)
    {
        return await exporter.ExportActivityAsync(activity,
            environments[query.EnvironmentId ?? timelines.Single(a => a.PublishKey == activity.TimelinePublishKey).EnvironmentId].Name,
            query.FromTime, query.ToTime, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Splits a span into per-day pieces, using day boundaries moved by dayStartShift. A piece that
    /// cannot form a valid interval is handled by ActivityTimeInterval.CreateValidOrNull.
    /// </summary>
    private IEnumerable<(DateOnly, ActivityTimeInterval)> GetIntervalsByDate(DateTimeOffset startTime, DateTimeOffset endTime, TimeSpan dayStartShift)
    {
        return startTime.GetIntervalsByDate(endTime, dayStartShift, ActivityTimeInterval.CreateValidOrNull);
    }

    private TimeSpan GetDayStartShift()
    {
        return (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();
    }

    /// <summary>
    /// Works one timeline at a time. All matching ids are collected before any delete starts, then
    /// removed in chunks of chunkSize. Enumerable.Chunk throws for a chunk size below one.
    /// </summary>
    public async Task DeleteAllAsync(SearchQuery query, int chunkSize = 1000, CancellationToken cancellationToken = default)
    {
        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        foreach (var timeline in timelines)
        {
            var activityIds = await EnumerateAsync(query, new[] { timeline }, order, cancellationToken)
                .Select(a => a.ActivityId)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false);

            // Each chunk's delete returns the updated timeline, and the next chunk must start from
            // it.
            var tryTimeline = timeline;

            var activityIdChunks = activityIds.Chunk(chunkSize);

            foreach (var activityIdChunk in activityIdChunks)
            {
                async Task<Timeline> tryDelete(Timeline timeline)
                {
                    var result = await _activityService.DeleteActivitiesAsync(timeline, activityIdChunk, cancellationToken).ConfigureAwait(false);
                    return result.Item1;
                }

                tryTimeline = await ExecuteWithRetry(tryTimeline, tryDelete, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Tags every activity the query matches. The work runs in passes that each cover at most 30
    /// end dates, counted after the day-start shift, and each pass is saved before the next one is
    /// read.
    /// </summary>
    public async Task TagAllAs(
        SearchQuery query,
        int? activityId,
        string? notes,
        string tagCombination,
        bool isBillable,
        TagMode tagMode,
        CancellationToken cancellationToken)
    {
        // The tag timeline belongs to the server user that matches query.UserId, and it is created
        // if missing.
        var tagsTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(
            userId: await GetServerUserAsync(query.UserId, cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var dayStartShift = GetDayStartShift();

        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        // The combination is split into single tags. When the billable flag is set, the billable
        // label is added, and the display key is built from the resulting set.
        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(
            TagUtil.GetTagCombinationDisplayKeyFromName(tagCombination));

        if (isBillable)
        {
            tags = tags.Append(TagLabels.Billable).ToArray();
        }

        var displayKey = TagUtil.GetDisplayKey(tags);

        List<Interval<DateTimeOffset>> timeIntervals = new();
        DateOnly? currentDate = default;
        var updatedTimeline = tagsTimeline;

        var hasMoreActivities = true;
        // Each pass rereads the query from the start. Its ToTime may have been moved down by the
        // previous pass.
        while (hasMoreActivities)
        {
            hasMoreActivities = false;

            var dateCount = 0;

            await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
            {
                var activityEndDate = activity.EndTime.AsEndDateOnly(dayStartShift);
                // End dates only go down in descending order, so a date earlier than the last one
                // seen starts a new day. Example: end dates 5, 5, 4 give a dateCount of 1, 1, 2.
                if (currentDate is null || activityEndDate < currentDate)
                {
                    dateCount++;
                }

                // When a 31st date appears, the pass stops. ToTime moves down to that activity's
                // end time, so the next pass picks up from there, and the intervals gathered so
                // far are saved first.
                if (dateCount > 30)
                {
                    query = query with { ToTime = activity.EndTime.DateTime };
                    hasMoreActivities = true;
                    currentDate = activityEndDate;
                    break;
                }

                currentDate = activityEndDate;
                timeIntervals.Add(new Interval<DateTimeOffset>(activity.StartTime, activity.EndTime));
            }

            await SaveTimeTimeIntervalsAsTagsAsync(timeIntervals, activityId, displayKey, notes, updatedTimeline, tagMode, dayStartShift, cancellationToken).ConfigureAwait(false);

            timeIntervals.Clear();
        }
    }

    /// <summary>
    /// Tags intervals given by the caller instead of search results, using the same tag set and
    /// display key rules as TagAllAs. Cancellation is checked once before saving.
    /// </summary>
    public async Task TagSelectedAs(
        int userId,
        int? activityId,
        string? notes,
        string tagCombination,
        bool isBillable,
        TagMode tagMode,
        IEnumerable<Interval<DateTimeOffset>> timeIntervals,
        CancellationToken cancellationToken)
    {
        var dayStartShift = GetDayStartShift();

        var tagsTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(
            userId: await GetServerUserAsync(userId, cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(
            TagUtil.GetTagCombinationDisplayKeyFromName(tagCombination));

        if (isBillable)
        {
            tags = tags.Append(TagLabels.Billable).ToArray();
        }

        var displayKey = TagUtil.GetDisplayKey(tags);

        cancellationToken.ThrowIfCancellationRequested();

        await SaveTimeTimeIntervalsAsTagsAsync(timeIntervals, activityId, displayKey, notes, tagsTimeline, tagMode,
                dayStartShift, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Every interval is cut at shifted day boundaries, and the pieces are grouped by date. Each
    /// date is saved as one batch with retry, and the timeline returned by one batch feeds the
    /// next. Example: with no shift, 23:00 to 01:00 gives one piece on each of two dates.
    /// </summary>
    private async Task SaveTimeTimeIntervalsAsTagsAsync(
        IEnumerable<Interval<DateTimeOffset>> timeIntervals,
        int? activityId,
        string displayKey,
        string? notes,
        Timeline updatedTimeline,
        TagMode tagMode,
        TimeSpan dayStartShift,
        CancellationToken cancellationToken)
    {
        var intervalsByDate = timeIntervals
            .SelectMany(a => GetIntervalsByDate(a.Start, a.End, dayStartShift))
            .GroupBy(a => a.Item1)
            .Select(a => a.Select(a => a.Item2));

        foreach (var intervalByDate in intervalsByDate)
        {
            var activitiesToSave = intervalByDate.Select(a => new TagActivityToSave(activityId, displayKey, notes, a)).ToArray();

            async Task<Timeline> trySave(Timeline timeline)
            {
                var result = await _tagService.SaveAsync(timeline, activitiesToSave, tagMode, null, cancellationToken).ConfigureAwait(false);
                return result.UpdatedTimeline;
            }

            var saveResult = await ExecuteWithRetry(updatedTimeline, trySave, cancellationToken).ConfigureAwait(false);
            updatedTimeline = saveResult;
        }
    }

    /// <summary>
    /// Public entry point that selects the query's timelines itself and then streams the filtered
    /// matches.
    /// </summary>
    public async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(
        SearchQuery query,
        ActivityReader.EnumerateActivitiesOrder order,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        await foreach (var activity in EnumerateAsync(query, timelines, order, cancellationToken))
        {
            yield return activity;
        }
    }

    /// <summary>
    /// Streams matches from the given timelines. When OnlyUntagged is set, activities that tags
    /// already cover are left out.
    /// </summary>
    private async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(
        SearchQuery query,
        Timeline[] timelines,
        ActivityReader.EnumerateActivitiesOrder order,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var timelineKeys = timelines.Select(a => a.TimelineKey).ToArray();
        ActivityReportActivity[]? notesEnumerationIgnoranceableActivities = default;
        if (query.OnlyUntagged)
        {
            // Tag activities are loaded from all of the user's tag timelines in the same range
            // with the same filter. EnvironmentId is cleared so tags from every device count.
            var tagTimelines = await GetTimelinesAsync(query with { TimelineType = ChangeLogSchemas.Tag.Type.Name, EnvironmentId = null }, cancellationToken).ConfigureAwait(false);
            var tagTimelineKeys = tagTimelines.Select(a => a.TimelineKey).ToArray();
            notesEnumerationIgnoranceableActivities = await _activitySearcher.SearchAsync(new(tagTimelineKeys, query.FromTime, query.ToTime, query.Filter, order), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        }

        var activities = _activitySearcher.SearchAsync(new(timelineKeys, query.FromTime, query.ToTime, query.Filter, order), cancellationToken);
        // The MaxCount cap is counted before the untagged check, so activities skipped below still
        // use up the cap. Example: MaxCount 3 lets indexes 1 to 3 through and stops at the 4th.
        var index = 1;
        await foreach (var activity in activities.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (index++ > query.MaxCount)
            {
                break;
            }

            if (notesEnumerationIgnoranceableActivities is not null)
            {
                // Pairs this one activity with the tag intervals that intersect it, in the same
                // direction as the search order.
                var intersections = new[] { activity }
                    .IntervalIntersectionsIncludingEmpty(
                        notesEnumerationIgnoranceableActivities.Select(ToDateInterval),
                        a => a.StartTime.DateTime,
                        a => a.EndTime.DateTime,
                        order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Descending ? IntervalOrder.Descending : IntervalOrder.Ascending)
                    .Single();

                // An activity is skipped when the joined length of the intersecting tag intervals
                // is at least its own duration. Example: a 30-minute activity with joined tag time
                // of 30 minutes is dropped, while 20 minutes keeps it.
                if (intersections.Item2.Any() && activity.EndTime - activity.StartTime <= intersections.Item2.JoinIntervals().Aggregate(TimeSpan.Zero, (a, b) => a + (b.End - b.Start)))
                {
                    continue;
                }
            }

            yield return activity;
        }
    }

    /// <summary>
    /// Keeps timelines the user owns whose schema type name matches the query and that have a
    /// public change log. A null or empty EnvironmentId means every device is included.
    /// </summary>
    private async Task<Timeline[]> GetTimelinesAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return allTimelines.Where(a => a.OwnerId == query.UserId
            && a.Schema.Type.Name == query.TimelineType
            && (String.IsNullOrEmpty(query.EnvironmentId) || a.EnvironmentId == query.EnvironmentId)
            && a.PublicChangeLog != null).ToArray()!;
    }

    /// <summary>
    /// Single throws when no user, or more than one user, matches the id.
    /// </summary>
    private async Task<ServerUser> GetServerUserAsync(int userId, CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserIds(userId),
            cancellationToken).ConfigureAwait(false);

        return users.Single();
    }

    /// <summary>
    /// Maps each environment id used by the given timelines to its display entry. The name comes
    /// from the view helper, which is also given the server's own environment id. The flag reports
    /// whether the server's environment is among them. ToDictionary throws if the database returns
    /// the same environment id twice.
    /// </summary>
    private async Task<(Dictionary<string, SearchEnvironment> environments, bool runTimeIsRVL)> GetDevicesAsync(IEnumerable<string> timelinesEnvironmentIds, CancellationToken cancellationToken)
    {
        var environmentIds = new HashSet<string>(timelinesEnvironmentIds);

        var tmeAppSwttings = _globalAppSettings.GetSnapshot();
        var deviceInfo = tmeAppSwttings.GetEnvironment();

        var timelineEnvironments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false));

        var allDeviceDescriptors = timelineEnvironments
            .Where(a => environmentIds.Contains(a.Environment.EnvironmentId))
            .Select(a =>
            {
                var tmpA = a;
                return new SearchEnvironment(tmpA.Environment.EnvironmentId, _timelinesViewHelper.GetDeviceName(tmpA.Environment.EnvironmentId, deviceInfo.EnvironmentId, () => tmpA.DeviceDisplayName));
            })
            .ToDictionary(a => a.EnvironmentId, a => a);

        return (allDeviceDescriptors, allDeviceDescriptors.ContainsKey(deviceInfo.EnvironmentId));
    }

    /// <summary>
    /// Makes up to three attempts. After a concurrency conflict it reloads the timeline by key and
    /// runs the action again with that fresh copy. The third conflict is rethrown. On success it
    /// returns the timeline the action produced, so callers can chain it.
    /// </summary>
    private async Task<Timeline> ExecuteWithRetry(Timeline timeline, Func<Timeline, Task<Timeline>> executeAsync, CancellationToken cancellationToken)
    {
        var tryCount = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                timeline = await executeAsync(timeline).ConfigureAwait(false);
                return timeline;
            }
            catch (DBConcurrencyException)
            {
                tryCount++;
                if (tryCount == 3)
                {
                    throw;
                }

                timeline = await _timelineService.GetTimelineAsync(timeline.TimelineKey).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Turns an activity into a plain DateTime interval, the form the tag intersection check
    /// expects.
    /// </summary>
    private static Interval<DateTime> ToDateInterval(ActivityReportActivity activity)
    {
        return new Interval<DateTime>(activity.StartTime.DateTime, activity.EndTime.DateTime);
    }
}
