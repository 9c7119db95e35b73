/*
 * Serves the web timelines views: it lists timelines for a team or a set of users on a day, and
 * loads one timeline's activities and groups for a time window. Those activities come from one of
 * three places: the activity report store, a registered external source reader, or auto-tag rules
 * evaluated over the owner's other timelines. It also returns incremental activity updates since a
 * given change id, lists or regenerates screenshots through callbacks supplied by the caller, and
 * deletes screenshots or activities in selected ranges. Every activity path clips start and end
 * times to the requested window, and every report-based path builds groups through CreateGroups.
 * Callback errors that carry a message and a status code become ObjectResults instead of
 * exceptions.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.Shared;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory.Helpers;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Shared.Time;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// All fields are readonly references set once by the constructor, and the class keeps no state
/// between calls. Per-request identity comes from the injected user and authorization token
/// accessors at the moment each method runs.
/// </summary>
public class TimelinesControllerService
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly IActivityReader _activityReader;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ErrorHelper _errorHelper;
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly ReportService _reportService;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ScreenshotStorageService _screenshotStorageService;
    private readonly TimelineSourceRegistry _timelineSourceRegistry;
    private readonly ActivityService _activityService;
    private readonly IUserAccessor _userAccessor;
    private readonly IQueryEvaluationService _queryEvaluationService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly AnalyticsService _analyticsService;
    private readonly ViewProperties.ITimelineViewPropertiesReader _timelineViewPropertiesReader;
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;

    /// <summary>
    /// The constructor stores each injected service as given, without null checks. Its parameter
    /// order differs from the field order, so match new dependencies by name, not by position.
    /// </summary>
    public TimelinesControllerService(GlobalAppSettings globalAppSettings, ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper,
        IActivityReader activityReader, IActivityReportDatabase activityReportDatabase, TimelinesViewHelper timelinesViewHelper,
        ErrorHelper errorHelper, ScreenshotCaptureFileService screenshotCaptureFileService, TimelineHandlerHelper timelineHandlerHelper, ReportService reportService, ScreenshotsDatabase screenshotsDatabase, ScreenshotStorageService screenshotStorageService,
        TimelineSourceRegistry timelineSourceRegistry, ActivityService activityService, IUserAccessor userAccessor, IQueryEvaluationService queryEvaluationService,
        IAuthorizationTokenAccessor authorizationTokenAccessor, AnalyticsService analyticsService, ViewProperties.ITimelineViewPropertiesReader timelineViewPropertiesReader, TimelinesHandlerHelper timelinesHandlerHelper)
    {
        _globalAppSettings = globalAppSettings;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineService = timelineService;
        _activityReader = activityReader;
        _activityReportDatabase = activityReportDatabase;
        _timelinesViewHelper = timelinesViewHelper;
        _errorHelper = errorHelper;
        _screenshotCaptureFileService = screenshotCaptureFileService;
        _timelineHandlerHelper = timelineHandlerHelper;
        _reportService = reportService;
        _screenshotsDatabase = screenshotsDatabase;
        _screenshotStorageService = screenshotStorageService;
        _timelineSourceRegistry = timelineSourceRegistry;
        _activityService = activityService;
        _userAccessor = userAccessor;
        _queryEvaluationService = queryEvaluationService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _analyticsService = analyticsService;
        _timelineViewPropertiesReader = timelineViewPropertiesReader;
        _timelinesHandlerHelper = timelinesHandlerHelper;
    }

    /// <summary>
    /// Resolves the user environments that own timelines of the requested types for the team or
    /// user ids. It then drops archived users who have no data on the given date and pairs the
    /// remaining users with the configured day start shift.
    /// </summary>
    public async Task<TimelinesResult> GetTimelines(string[] timelineTypes, int? teamId, string[] userIds,
        DateOnly date, CancellationToken cancellationToken)
    {
        var userEnvironments =
            await _timelinesViewHelper.GetUserEnvironmentsAsync(timelineTypes, teamId, userIds, false, false, false,
                    cancellationToken)
                .ConfigureAwait(false);

        // A fresh settings snapshot is read on every call, so a changed day start shift takes
        // effect on the next request; the value is narrowed to sbyte for the result.
        var dayStartShift =
            (sbyte)_globalAppSettings.GetSnapshot().GetDayStartShift();

        var filteredUsers =
            await _timelinesViewHelper.FilterOutArchivedUsersWithNoDataAsync(userEnvironments, date,
            cancellationToken).ConfigureAwait(false);

        return new TimelinesResult(dayStartShift, filteredUsers);
    }

    /// <summary>
    /// Reads the changes on one timeline between the client's last known change and the timeline's
    /// current last change id, limited to the fromTime–toTime window. The result carries new or
    /// updated activities, deleted activity ids, groups, deleted group ids and the new last change
    /// id. The client sends that id back as lastChange on its next poll, so each poll only carries
    /// what changed since the previous one.
    /// </summary>
    public async Task<ActivityUpdateModel> GetActivityUpdates(string timelineKey, DateTime fromTime,
        DateTime toTime, string lastChange, CancellationToken cancellationToken)
    {
        var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
        var query = new GetUpdatesQuery(timelineKey, RandomSequence.Parse(lastChange), timeline.GetLastChangeId(),
            fromTime, toTime, true);
        var update = await _activityReader.GetUpdatesAsync(query, new GetUpdatesOptions(), cancellationToken);
        // Group lists in an update carry only GroupIds; this fills in the group objects so
        // CreateGroups can derive a list's color from its member groups. It has to run before
        // CreateGroups, and it assumes every listed id is among the same update's created or
        // updated groups.
        FillGroupListUpdatesWithRelatedGroupsAsync(update);
        var groups = CreateGroups(update.CreatedOrUpdatedGroupLists.Values, update.CreatedOrUpdatedGroups.Values);
        // Tag and auto-tag timelines are flagged so the activity view model can present them as
        // tags; the flag is computed once and reused for every activity.
        bool isTagTimeline = timeline.Schema.Type.Name.IsAnyOf(new[] { ChangeLogSchemas.Tag.Type.Name, ChangeLogSchemas.AutoTag.Type.Name });
        // Each activity is clipped to the window by comparing its offset-free DateTime with the
        // bounds, then sorted by start. For example, with a 09:00–10:00 window an activity from
        // 08:50 to 09:30 becomes 09:00–09:30.
        return new ActivityUpdateModel(update.CreatedOrUpdatedActivities.Values
            .Select(a => new TimelineDetailsActivityViewModel(a,
                a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime, isTagTimeline
            )).OrderBy(a => a.StartTime).ToArray(),
            update.DeletedActivityIds.Select(a => a.ToString()).ToArray(),
            groups, update.DeletedGroupIds.Select(a => a.ToString()).ToArray(), timeline.GetLastChangeId().Format());
    }

    /// <summary>
    /// Loads the full activity and group list of one timeline for fromTime–toTime after a
    /// read-access check. It returns null only when the timeline, or an auto-tag dependency of it,
    /// uses an external source with no registered reader. timezoneOffset is passed only to external
    /// source readers. lastChange, when given, makes the report-backed path wait briefly for the
    /// report to catch up to that change.
    /// </summary>
    public async Task<TimelineDetailsViewModel?> GetActivities(string timelineKey,
        DateTime fromTime, DateTime toTime, string lastChange, TimeSpan timezoneOffset, CancellationToken cancellationToken)
    {
        // Any failure except cancellation through this request's token is logged with timeline
        // context and then rethrown unchanged; cancellations pass through without a log entry.
        try
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
            if (timeline == null)
            {
                // A missing key is reported as NotFoundException rather than a null result, so
                // callers can tell it apart from the missing-source case that returns null.
                throw new NotFoundException("Timeline does not exist: " + timelineKey);
            }

            bool isTagTimeline = timeline.Schema.Type.Name.IsAnyOf(new[] { ChangeLogSchemas.Tag.Type.Name, ChangeLogSchemas.AutoTag.Type.Name });

            // The environment is looked up only for timelines bound to one; it supplies the device
            // display name used by the access check.
            TimelineEnvironment timelineEnvironment =
                timeline.EnvironmentId == null
                    ? null
                    : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
            // Read access is decided from the owner, the device name and the environment. A
            // refusal throws SecurityException, which the catch below logs and rethrows.
            var allowed = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId,
                timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId,
                TimelineAccessType.Read,
                cancellationToken);
            if (!allowed)
            {
                throw new SecurityException("Not allowed.");
            }

            var activities = new List<TimelineDetailsActivityViewModel>();
            var groups = new List<TimelineDetailsGroupViewModel>();

            // Three branches follow. Auto-tag timelines are computed from other timelines,
            // timelines without a Source are read from the activity report store, and all others
            // come from an external source reader.
            if (timeline.Schema.Type.Name == "ManicTime/AutoTags")
            {
                // Auto-tag private settings may be absent; they default to an empty whitelist and
                // an empty map so rule evaluation always has a settings object.
                var autoTagSettings = timeline.GetAutoTagSettings();
                var clientAutoTagSettings = new ClientAutoTagSettings(
                    autoTagSettings,
                    timeline.GetAutoTagPrivateSettings() ?? new AutoTagPrivateSettings(
                        Array.Empty<AutoTagTimelineWhitelistItem>(),
                        new Dictionary<string, string>()),
                    new AutoTagServiceOptions()
                );
                // The candidate timelines for rule matching are all timelines, narrowed to those
                // the current user may see and then to those of the auto-tag timeline's owner.
                // Rules can therefore never pull in another user's data.
                var timelinesVisibleToCurrent =
                        await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
                timelinesVisibleToCurrent = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(timelinesVisibleToCurrent, cancellationToken).ConfigureAwait(false); 
                timelinesVisibleToCurrent = timelinesVisibleToCurrent.Where(a => a.OwnerId == timeline.OwnerId).ToArray();

                // The service is given a resolver that maps a rule to the keys of candidate
                // timelines it matches; the same matching is repeated below for the dependency
                // list.
                var autoTagService = new AutoTagService(clientAutoTagSettings, 
                    _queryEvaluationService,
                    rule =>
                    {
                        return timelinesVisibleToCurrent
                            .MatchTimelineRule(
                                clientAutoTagSettings,
                                rule,
                                _timelineViewPropertiesReader
                            )
                            .Select(c => c.TimelineKey)
                            .ToArray();
                    }
                );

                // The owner's first "ManicTime/Tags" timeline, if any, is passed on as the tag
                // timeline; when there is none the key is null.
                var tagTimelineKey = timelinesVisibleToCurrent
                    .FirstOrDefault(a => a.Schema.Type.Name == "ManicTime/Tags")?.TimelineKey;
                var referencedTimelineKeys = timelinesVisibleToCurrent
                    .Select(a => a.TimelineKey)
                    .ToArray();
                // Only timelines the settings actually reference are loaded, rather than every
                // candidate. This keeps the reads below limited to what the rules need.
                var timelinesItDependsOn =
                    ClientAutoTagSettingsDependenciesHelper.GetTimelinesItDependsOn(clientAutoTagSettings,
                        referencedTimelineKeys,
                        tagTimelineKey,
                        rule => timelinesVisibleToCurrent
                            .MatchTimelineRule(
                                clientAutoTagSettings,
                                rule,
                                _timelineViewPropertiesReader
                            )
                            .Select(c => c.TimelineKey)
                            .ToArray()
                    );

                // Source activities are keyed by timeline key, so each dependency must appear
                // once. Single below also requires each dependency key to be among the candidates
                // exactly once, or it throws.
                var activitiesByTimelineKey = new Dictionary<string, ActivityReportActivity[]>();
                foreach (var timelineDependsOn in timelinesItDependsOn)
                {
                    var referencedTimeline = timelinesVisibleToCurrent
                        .Single(a => a.TimelineKey == timelineDependsOn);
                    // A dependency with an external source is read through its registered reader.
                    // If no reader exists, the error is logged and the whole call returns null
                    // rather than a partial result.
                    if (referencedTimeline.Source != null)
                    {
                        var source = _timelineSourceRegistry.GetExternalSourceActivityReader(referencedTimeline.Source.Name);
                        if (source == null)
                        {
                            ApplicationLog.WriteError(
                                "ExternalActivitySource does not exists for timeline source " + referencedTimeline.Source.Name);
                            return null;
                        }

                        var externalSourceGroups =
                            (await source.GetActivitiesAsync(referencedTimeline, fromTime, toTime, timezoneOffset, cancellationToken)
                                .ConfigureAwait(false));
                        // External groups are converted to report groups with GroupId 0. The
                        // source's own group id is kept in Key, and its color gets a "#" prefix.
                        var groups2 = externalSourceGroups.Groups.Values.Select(t =>
                        new ReportGroup()
                        {
                            GroupId = 0,
                            Name = t.Name,
                            Color = "#" + t.Color,
                            TimelineKey = referencedTimeline.TimelineKey,
                            Key = t.GroupId
                        }).ToList();
                        // Each converted activity takes its name, or the description when the name
                        // is null, and is clipped to the window. It is given the first converted
                        // group, or null when the source returned none, rather than a group
                        // matched by id.
                        var activitiesReport = externalSourceGroups.Activities.Values.Select(a => new ActivityReportActivity()
                        {
                            ActivityId = 0,
                            TimelineKey = referencedTimeline.TimelineKey,
                            TimelinePublishKey = referencedTimeline.PublishKey,
                            Name = a.Name ?? a.Description,
                            GroupId = 0,
                            Group = groups2.FirstOrDefault(),
                            StartTime = a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                            EndTime = a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime
                        }).ToArray();
                        activitiesByTimelineKey.Add(referencedTimeline.TimelineKey, activitiesReport);
                    }
                    else
                    {
                        // Report-backed dependencies are read only when a report exists for their
                        // publish key. Without one, the timeline is simply missing from the
                        // dictionary and contributes no activities.
                        var report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(
                            referencedTimeline.PublishKey, cancellationToken);
                        if (report != null)
                        {
                            var query = new GetActivitiesQuery.General(new[] { referencedTimeline.TimelineKey }, fromTime, toTime);
                            var referencedActivities =
                                await _activityReader.GetAsync(query, cancellationToken).ToArrayAsync(cancellationToken)
                                    .ConfigureAwait(false);
                            activitiesByTimelineKey.Add(referencedTimeline.TimelineKey,
                                referencedActivities);
                        }
                    }
                }
                // The per-timeline activities are turned into the input format of the rule engine,
                // which then produces the tag activities for this auto-tag timeline.
                var enabledActivities = AutoTagActivityHelper.CreateAutoTagSourceActivities(activitiesByTimelineKey, null);
                var ate = autoTagService.GetActivities(enabledActivities, tagTimelineKey);
                activities.AddRange(ate
                    .Select(a => new TimelineDetailsActivityViewModel(a, a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                        a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime, isTagTimeline)).OrderBy(a => a.StartTime).ToArray());
                // Groups come from the distinct group lists of the produced activities when there
                // are any, otherwise from their distinct groups (see CreateGroups).
                groups.AddRange(CreateGroups(ate
                    .Where(a => a.GroupList != null).Select(a => a.GroupList).Distinct().ToArray(), ate.Where(a => a.Group != null)
                    .Select(a => a.Group).Distinct().ToArray()));
            }
            else if (timeline.Source == null)
            {
                // With no lastChange the current report is read directly. Otherwise the call waits
                // up to 5 seconds for the activity report to reach that change, so a client that
                // just wrote data sees its own change.
                var report = string.IsNullOrWhiteSpace(lastChange)
                    ? await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken)
                    : await _reportService.WaitForReportAsync("Activity", timeline.PublishKey, RandomSequence.Parse(lastChange),
                        TimeSpan.FromSeconds(5),cancellationToken);
                // If no report is available, the timeline yields no activities; its groups are
                // empty as well, since they are built from the same array.
                var resultActivities = Array.Empty<ActivityReportActivity>();
                if (report != null)
                {
                    var query = new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime);
                    var activitiesAsync = await _activityReader.GetAsync(query, cancellationToken).ToArrayAsync(cancellationToken)
                        .ConfigureAwait(false);
                    resultActivities = activitiesAsync;
                }

                // Activities whose IsActive is null count as active. The earliest active start and
                // the latest active end bound the span in which inactive activities are kept.
                var firstActive = resultActivities.Where(a => a.IsActive != false).Min(a => (DateTimeOffset?)a.StartTime);
                var lastActive = resultActivities.Where(a => a.IsActive != false).Max(a => (DateTimeOffset?)a.EndTime);
                // An inactive activity survives only if it overlaps that span. For example, with
                // active 09:00–09:30 and 10:00–10:15, an inactive 09:30–10:00 is kept, while an
                // inactive 08:00–09:00 is dropped because its end is not after 09:00. With no
                // active activity both bounds are null, the lifted comparisons are false, and
                // every inactive activity is dropped.
                activities = resultActivities
                    .Where(a => a.IsActive != false || (a.EndTime > firstActive && a.StartTime < lastActive))
                    .Select(a =>
                        new TimelineDetailsActivityViewModel(a, a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                            a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime, isTagTimeline)).OrderBy(a => a.StartTime).ToList();

                // Groups are built from all read activities, including inactive ones filtered out
                // above.
                groups.AddRange(CreateGroups(resultActivities
                    .Where(a => a.GroupList != null).Select(a => a.GroupList).Distinct().ToArray(), resultActivities.Where(a => a.Group != null)
                    .Select(a => a.Group).Distinct().ToArray()));
            }
            else
            {
                // Timelines with their own external source are read through the registered reader;
                // a missing reader is logged and yields null.
                var source = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
                if (source == null)
                {
                    ApplicationLog.WriteError("ExternalActivitySource does not exists for timeline source " + timeline.Source.Name);
                    return null;
                }
                var externalSourceGroups = (await source.GetActivitiesAsync(timeline, fromTime, toTime, timezoneOffset, cancellationToken)
                    .ConfigureAwait(false));
                // External activities are clipped but neither sorted nor marked as tag activities;
                // groups are copied from the source with the source group id and a "#" color
                // prefix.
                activities = externalSourceGroups
                    .Activities.Values.Select(a => new TimelineDetailsActivityViewModel(a, a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                        a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime, false)).ToList();
                groups = externalSourceGroups.Groups.Values.Select(a => new TimelineDetailsGroupViewModel()
                {
                    GroupId = a.GroupId,
                    DisplayName = a.Name,
                    Color = "#" + a.Color
                }).ToList();
            }

            // The last change id may be null for a timeline without changes, in which case no
            // formatted id is returned.
            var result = new TimelineDetailsViewModel(timeline.TimelineKey, timeline.Schema.Type.Name,
                TimelinesViewHelper.GetTimelineTypeName(timeline), false,
                timeline.GetLastChangeId()?.Format(), groups.ToArray(), activities.ToArray());
            // Rows are assigned only when there is at least one activity.
            if (result.Activities != null && result.Activities.Any())
            {
                TimelinesViewHelper.AssignActivityRows(result.Activities);
            }

            return result;
        }
        catch (Exception e) when (!e.IsCancelledBy(cancellationToken))
        {
            // The log message is built from the exception and timeline key, and throw; keeps the
            // original stack trace for the caller.
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineKey, cancellationToken));
            throw;
        }
    }

    /// <summary>
    /// Mutates the group lists of the given update in place and returns nothing; callers read the
    /// filled Groups from the same objects.
    /// </summary>
    private void FillGroupListUpdatesWithRelatedGroupsAsync(ActivityUpdateResult update)
    {
        var r = update;
        foreach (var g in r.CreatedOrUpdatedGroupLists.Values)
        {
            g.Groups = g.GroupIds.Select(c => r.CreatedOrUpdatedGroups[c]).ToArray();
        }
    }

    /// <summary>
    /// Returns null when the environment is unknown or has no owner, and also when the caller is
    /// not the owner and their token lacks the ViewTimelines operation. Otherwise it returns the
    /// owner's personal timelines with the current day start shift.
    /// </summary>
    public async Task<PersonalTimelinesResult?> GetTimelinesForEnvironment(string environmentId,
        CancellationToken cancellationToken)
    {
        var environment = await _timelineEnvironmentDatabase.GetAsync(environmentId, cancellationToken);

        if (environment?.OwnerId == null)
        {
            return null;
        }

        if (environment.OwnerId != _userAccessor.User.UserId && !_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTimelines))
        {
            return null;
        }

        return await _timelinesViewHelper.GetPersonalTimelineResultAsync(environment.OwnerId.ToString(), false,
            _globalAppSettings.GetSnapshot().GetDayStartShift(), cancellationToken);
    }

    /// <summary>
    /// Fetching is done by the getScreenshots callback, and this method only maps its outcome. An
    /// error with both a message and a status code becomes an ObjectResult with that code; a
    /// message without a code falls through to the normal mapping.
    /// </summary>
    public async Task<ActionResult<ScreenshotListModel>> GetScreenshotsForDay(string environmentId,
        DateTimeOffset? fromTime,
        DateTimeOffset? toTime, string updatedAfterTimestamp, Func<DateTimeOffset?, DateTimeOffset?, string, string, CancellationToken, Task<ScreenshotHelperResult>> getScreenshots, CancellationToken cancellationToken)
    {
        var result = await getScreenshots.Invoke(fromTime, toTime, environmentId, updatedAfterTimestamp, cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(result.Error?.ErrorMessage))
        {
            if (result.Error.StatusCode.HasValue)
            {
                return new ObjectResult(result.Error.ErrorMessage)
                {
                    StatusCode = result.Error.StatusCode.Value
                };
            }
        }

        // The document is taken as present once no coded error was returned.
        var doc = result!.Document;
        // Updates are optional, so both the screenshot list and the updated-after timestamp are
        // null when the callback returned none.
        var updates = result.Updates?.updates.Select(CreateScreenshotResource).ToArray();

        return ScreenshotListModel.CreateListScreenshots(doc!, updates, result.Updates?.updatedAfterTimestamp);
    }

    /// <summary>
    /// Takes a comma-separated list of screenshot URLs, skips empty entries, and derives each
    /// capture time from the file name. It then asks the callback to generate thumbnails for that
    /// time. Items are handled in order: an unparsable URL or a coded callback error returns at
    /// once, after the earlier items have already been processed.
    /// </summary>
    public async Task<ActionResult<ScreenshotListModel>> GenerateThumbnails(string urls, string environmentId, Func<string, DateTimeOffset, CancellationToken, Task<ScreenshotHelperResult>> generateThumbnails, CancellationToken cancellationToken)
    {
        var diff = new List<ScreenshotListUpdateDiff>();

        cancellationToken.ThrowIfCancellationRequested();

        foreach (var resource in urls.Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            // The query string is cut off before taking the file name, so "a/b/name.jpg?v=2" is
            // parsed as "name.jpg"; only the capture time is kept from the parsed parts.
            if (!CaptureFileHelper.TryParseFileName(Path.GetFileName(resource.Split('?')[0]), out var time, out _, out _, out _, out _, out _, out _))
            {
                return new ObjectResult("Invalid resource.") { StatusCode = 400 };
            }

            cancellationToken.ThrowIfCancellationRequested();

            var result = await generateThumbnails.Invoke(environmentId, time, cancellationToken).ConfigureAwait(false);

            if (!string.IsNullOrEmpty(result.Error?.ErrorMessage))
            {
                if (result.Error.StatusCode.HasValue)
                {
                    return new ObjectResult(result.Error.ErrorMessage)
                    {
                        StatusCode = result.Error.StatusCode.Value
                    };
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            diff.AddRange(result.Updates?.updates);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The combined updates of all URLs are returned with no updated-after timestamp.
        return CreateGenerateThumbnails(environmentId, diff.Select(CreateScreenshotResource).ToArray(), null);
    }

    /// <summary>
    /// Wraps the environment id, the screenshot models and the timestamp into the list model
    /// without changing them.
    /// </summary>
    private ScreenshotListModel CreateGenerateThumbnails(string environmentId, ScreenshotModel[] updates, string updatedAfterTimestamp)
    {
        return new ScreenshotListModel(
            environmentId,
            updates,
            updatedAfterTimestamp
        );
    }

    /// <summary>
    /// Turns one screenshot diff into the client model. Time, application-changed flag and offset
    /// fall back to null, false and 0 when the diff has no key. A size is produced only when both
    /// width and height are known. Offset.Hours keeps whole hours only, so a +05:30 capture reports
    /// 5.
    /// </summary>
    private ScreenshotModel CreateScreenshotResource(ScreenshotListUpdateDiff diff)
    {
        var datetime = diff.Key?.Time.DateTime;
        ScreenshotSizeModel screenshotSize = diff.Key is { Width: not null, Height: not null }
            ? ScreenshotSizeModel.GetScreenshotSize(diff.Key.Width.Value, diff.Key.Height.Value)
            : null;
        var applicationChanged = diff.Key?.ApplicationChanged ?? false;
        var unendedImagePath = diff.ScreenshotFileUrl;
        var unendedThumbnail = diff.ThumbnailUrl;

        return new ScreenshotModel(
            datetime,
            screenshotSize,
            applicationChanged,
            unendedImagePath,
            unendedThumbnail,
            diff.Key?.Time.Offset.Hours ?? 0
        );
    }

    /// <summary>
    /// Returns view models for the group lists whenever there is at least one, and ignores the
    /// plain groups in that case; the groups are used only when there are no lists.
    /// </summary>
    private TimelineDetailsGroupViewModel[] CreateGroups(ICollection<ReportGroupList> groupLists, ICollection<ReportGroup> groups)
    {
        if (groupLists.Count > 0)
        {
            // A list's display name and billable flag are derived from its tag-combination name.
            // Its color comes from the list color and its member groups, skipping groups marked
            // SkipColor; this needs Groups filled in beforehand. The list's raw color is used as
            // the icon hash.
            return groupLists.Select(f =>
                new TimelineDetailsGroupViewModel()
                {
                    Key = f.Key,
                    ReportGroupType = f.ReportGroupType,
                    GroupId = f.GroupListId.ToString(),
                    DisplayName = TagUtil.GetTagCombinationDisplayName(f.Name),
                    IsBillable = TagLabels.IsBillable(f.Name),
                    Color = "#" + TagUtil.GetColor(f.Color, f.Groups, d => d.Color, e => e.SkipColor),
                    IconHash = f.Color
                }).ToArray();
        }
        // Plain groups use their 16-pixel icon's hash when an icon exists, otherwise their color,
        // and an unknown billable flag counts as false.
        return groups.Select(i =>
            new TimelineDetailsGroupViewModel()
            {
                Key = i.Key,
                ReportGroupType = i.ReportGroupType,
                GroupId = i.GroupId.ToString(),
                DisplayName = i.Name,
                Color = "#" + i.Color,
                IconHash = i.Icon16 == null ? i.Color : HashHelper.GetIconHash(i.Icon16),
                IsBillable = i.IsBillable ?? false
            }).ToArray();
    }

    /// <summary>
    /// Deletes one screenshot named by an image URL. It fails with 400 when screenshots are
    /// disabled, 500 when the environment is unknown or ownerless, and 404 when the owner has no
    /// screenshot document for it. An unparsable name throws OperationValidationException.
    /// </summary>
    public async Task<IActionResult> DeleteScreenshot(DeleteThumbnailViewModel requestData, CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
        if (!screenshotsSettings.Enabled)
        {
            return new ObjectResult("Screenshots disabled.") { StatusCode = 400 };
        }

        var environment = await _timelineEnvironmentDatabase.GetAsync(requestData.EnvironmentId, cancellationToken);
        if (environment?.OwnerId == null)
        {
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }

        int userId = environment.OwnerId.Value;
        // The document is found by owner and environment id, but the capture file is built with
        // the document's StorageId, which names where the files are kept.
        var document = await _screenshotsDatabase.GetAsync(userId.ToString(), environment.Environment.EnvironmentId, cancellationToken);
        if (document == null)
        {
            return new StatusCodeResult(StatusCodes.Status404NotFound);
        }

        // The query string is removed before parsing; the original value is kept only for the
        // error message.
        var imageFilePath = requestData.Image.Split('?')[0];
        var screenshotsCaptureFile = ParseScreenshotFromParameters(imageFilePath, userId, document.StorageId);
        if (screenshotsCaptureFile == null)
        {
            throw new OperationValidationException($"Failed to parse screenshot name '{requestData.Image} or {imageFilePath}'");
        }
        await _screenshotCaptureFileService.DeleteCaptureFileAsync(screenshotsCaptureFile, ScreenshotDeleteReason.UserDelete, cancellationToken);

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    /// <summary>
    /// Rebuilds a capture file from the fields encoded in a screenshot file name, or returns null
    /// when the name does not parse. The parsed thumbnail flag is not passed on.
    /// </summary>
    private CaptureFile ParseScreenshotFromParameters(string filePath, int userId, string environmentId)
    {
        var fileName = Path.GetFileName(filePath);

        if (CaptureFileHelper.TryParseFileName(fileName, out var time, out var colorCode, out var monitorNumber, out var incrementalId, out var applicationChanged, out var environmentType, out var isThumbnail))
        {
            return _screenshotStorageService.CreateCaptureFile(userId, environmentId, time, colorCode, monitorNumber, incrementalId, applicationChanged, environmentType);
        }

        return default;
    }

    /// <summary>
    /// Deletes screenshots in the selected time ranges on each listed timeline; the same selections
    /// apply to every timeline. Timelines are handled in order, so a timeline without a screenshot
    /// document returns 404 after earlier timelines' screenshots were already deleted.
    /// </summary>
    public async Task<IActionResult> DeleteScreenshotsInRange(DeleteInRangeDto deleteScreenshotsDto, CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
        if (!screenshotsSettings.Enabled)
        {
            return new ObjectResult("Screenshots disabled.") { StatusCode = 400 };
        }

        if (deleteScreenshotsDto.TimelineKeys is null)
        {
            throw new ArgumentNullException(nameof(deleteScreenshotsDto.TimelineKeys));
        }

        foreach (var timelineKey in deleteScreenshotsDto.TimelineKeys)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
            // Deleting on someone else's timeline requires Admin access, and on one's own timeline
            // Write access.
            var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline,
                timeline.OwnerId != _userAccessor.User.UserId ? TimelineAccessType.Admin : TimelineAccessType.Write,
                false, cancellationToken);

            int userId = timelineResult.Owner.UserId;
            var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timelineResult.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
            if (document == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            await DeleteScreenshotsAsync(userId, document.StorageId, deleteScreenshotsDto.Selections, cancellationToken).ConfigureAwait(false);
        }

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    /// <summary>
    /// Collects the screenshots of every selection before deleting any. A selection whose lookup
    /// returns null therefore throws before anything in this storage is deleted. Selection bounds
    /// are JSON time values converted through JsonHelper. Overlapping selections can list the same
    /// file twice.
    /// </summary>
    private async Task DeleteScreenshotsAsync(int? userId, string storageId, Interval<long>[] selections, CancellationToken cancellationToken)
    {
        var capturedScreenshots = new List<CaptureFile>();
        foreach (var selection in selections)
        {
            var selectedFrom = JsonHelper.FromJsonDateTime(selection.Start);
            var selectedTo = JsonHelper.FromJsonDateTime(selection.End);

            var screenshotsInRange =
                await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(userId, storageId, selectedFrom,
                    selectedTo, CaptureFileOrder.Unknown, cancellationToken);
            if (screenshotsInRange == null)
            {
                throw new OperationValidationException($"Failed to get screenshots between {selectedFrom} and {selectedTo}");
            }

            capturedScreenshots.AddRange(screenshotsInRange);
        }

        foreach (var capturedScreenshot in capturedScreenshots)
        {
            await _screenshotCaptureFileService.DeleteCaptureFileAsync(capturedScreenshot,
                ScreenshotDeleteReason.TimelineDelete, cancellationToken);
        }
    }

    /// <summary>
    /// Deletes a timeline's activities inside the selected ranges. Exactly one timeline key is
    /// required, since Single throws on zero or several. It needs Admin access when the caller is
    /// not the owner and Write access otherwise. The result holds the timeline key and the id of
    /// the last change the deletion produced, formatted like the last change ids returned elsewhere
    /// in this class.
    /// </summary>
    public async Task<TimelineLastChangeViewModel[]> DeleteForTimelineAsync(DeleteInRangeDto deleteTimelineActivitiesDto, CancellationToken cancellationToken)
    {
        if (deleteTimelineActivitiesDto.TimelineKeys is null)
        {
            throw new ArgumentNullException(nameof(deleteTimelineActivitiesDto.TimelineKeys));
        }

        var timelineAsync = await _timelineService.GetTimelineAsync(deleteTimelineActivitiesDto.TimelineKeys.Single(), cancellationToken);
        var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timelineAsync,
            timelineAsync.OwnerId != _userAccessor.User.UserId ? TimelineAccessType.Admin : TimelineAccessType.Write, false,
            cancellationToken);
        if (timelineResult == null)
        {
            throw new OperationValidationException($"Failed to get timeline with key {deleteTimelineActivitiesDto.TimelineKeys}");
        }

        // Selection bounds are converted from JSON time values to DateTimeSeconds intervals before
        // the activity service deletes within them.
        var delete = await _activityService
                .DeleteActivitiesAsync(timelineResult.Timeline,
                    deleteTimelineActivitiesDto.Selections.Select(a => Interval.Create(
                        (DateTimeSeconds)JsonHelper.FromJsonDateTime(a.Start),
                        (DateTimeSeconds)JsonHelper.FromJsonDateTime(a.End))).ToArray(), cancellationToken);
        return new[] { new TimelineLastChangeViewModel(delete.Item1.TimelineKey, delete.Item2.Last().ChangeId.Format()) };
    }
}
