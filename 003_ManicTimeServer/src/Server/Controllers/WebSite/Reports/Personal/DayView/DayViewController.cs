/*
 * Serves the personal day view's JSON endpoints under ui-api/personal/dayView. It lists timelines,
 * lists users to tag for, saves and deletes tags, deletes a day's data across environments,
 * reports untagged time and stores device order. Acting for a user id other than the caller's
 * requires EditContent authorization. Write endpoints return early with null, nothing or an empty
 * array when the token is authorized for ModifyNotAllowed. SaveTag and DeleteTag resolve the
 * target user, ensure that user's server tag timeline exists, check read access to it, lock it for
 * update and then call TagService. Time zone and day start shift come from a snapshot of the
 * global app settings taken per request.
 */
using System.Security;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

[Route("ui-api/personal/dayView")]
public class DayViewController : Controller
{
    /// <summary>
    /// All dependencies arrive through the constructor and are kept in readonly fields, so the
    /// controller keeps no other state between requests.
    /// </summary>
    private readonly TagService _tagService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    private readonly TimelinesViewHelper _timelineViewHelper;
    private readonly TimelineLockService _timelineLockService;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IActivityReader _activityReader;
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly UntaggedTimeReports _untaggedTimeReports;
    private readonly ITimelineService _timelineService;
    private readonly ActivityService _activityService;
    private readonly ScreenshotsDeleteService _screenshotsDeleteService;
    private readonly ReportService _reportService;
    private readonly ApprovedTagsService _approvedTagsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly TagEditingUserHelper _tagEditingUserHelper;

    public DayViewController(TagService tagService,
        TimelinesHandlerHelper timelinesHandlerHelper,
        ServerTagTimelineService serverTagTimelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelineServiceHelper timelineServiceHelper,
        TimelineLockService timelineLockService,
        IActivityReader activityReader,
        IUserAccessor userAccessor,
        TimelinesViewHelper timelineViewHelper,
        IActivityReportDatabase activityReportDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        UntaggedTimeReports untaggedTimeReports,
        ITimelineService timelineService,
        ActivityService activityService,
        ScreenshotsDeleteService screenshotsDeleteService,
        ReportService reportService,
        ApprovedTagsService approvedTagsService,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        TagEditingUserHelper tagEditingUserHelper)
    {
        _tagService = tagService;
        _serverTagTimelineService = serverTagTimelineService;
        _timelinesHandlerHelper = timelinesHandlerHelper;
        _timelineViewHelper = timelineViewHelper;
        _timelineLockService = timelineLockService;
        _activityReportDatabase = activityReportDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _activityReader = activityReader;
        _userAccessor = userAccessor;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _untaggedTimeReports = untaggedTimeReports;
        _timelineService = timelineService;
        _activityService = activityService;
        _screenshotsDeleteService = screenshotsDeleteService;
        _reportService = reportService;
        _approvedTagsService = approvedTagsService;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    /// <summary>
    /// Returns the personal timeline set for the caller, or for another user when userId names
    /// someone else.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getTimelines")]
    public async Task<PersonalTimelinesResult> GetTimelines(int? userId, CancellationToken cancellationToken)
    {
        // Acting for someone else needs EditContent, and their server tag timeline is created
        // first so the result includes a tag timeline for them.
        if (userId is not null && userId != _userAccessor.User.UserId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);

            var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId).ConfigureAwait(false);

            await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken);
        }

        // The id goes to the helper as a string, and the flag is true whenever userId was
        // supplied, even if it equals the caller's own id.
        var result = await _timelineViewHelper.GetPersonalTimelineResultAsync(userId?.ToString() ?? _userAccessor.User.UserId.ToString(), userId is not null, _globalAppSettings.GetSnapshot().GetDayStartShift(), cancellationToken);

        return result;
    }

    /// <summary>
    /// Lists tagging targets for users with EditContent: every non-archived user except the caller,
    /// with the numeric id sent as a string.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getUsers")]
    public async Task<ChooseUserForTaggingViewModel[]> GetUsers(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken);

        return users
            .Where(a => a.UserId != _userAccessor.User.UserId).Select(a => new ChooseUserForTaggingViewModel(a.Username, a.DisplayName, a.UserId.ToString()))
            .ToArray();
    }

    /// <summary>
    /// Lets the client ask whether timelines beyond the keys it already holds now exist. The user
    /// falls back to the caller, and the flag again records whether a userId was given.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("checkForNewTimelines")]
    public async Task<bool> CheckForNewTimelines(string[] existingTimelineKeys, int? userId, CancellationToken cancellationToken)
    {
        var result = await _timelineViewHelper.CheckForNewTimelines(existingTimelineKeys, userId ?? _userAccessor.User.UserId, userId is not null, cancellationToken);

        return result;
    }

    [Authorize]
    [HttpPost]
    [Route("createServerTagTimeline")]
    public async Task<object?> CreateServerTagTimeline(int? userId)
    {
        // When the token is authorized for ModifyNotAllowed, nothing is created and null is
        // returned.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return null;
        }

        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId).ConfigureAwait(false);

        var result = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user);

        return result;
    }

    /// <summary>
    /// Applies a tag combination, notes and time intervals to an activity on the target user's
    /// server tag timeline. Returns that timeline's activities for the day, a 406 when the tags are
    /// not approved, or null under ModifyNotAllowed.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("saveTag")]
    public async Task<ActionResult<TimelineDetailsViewModel>?> SaveTag([FromBody] TagActivityModel tagActivityModel, CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return null;
        }

        var globalAppSettings = _globalAppSettings.GetSnapshot();
        var timeZone = globalAppSettings.GetTimeZoneInfoOrLocal();
        var dayStartShifting = globalAppSettings.GetDayStartShift();

        // The day window starts at the date's start plus the configured day start shift and lasts
        // 24 hours. For example, a 4 hour shift gives 04:00 on the date up to 04:00 on the next
        // day.
        var d = tagActivityModel.Date.ToDate().StartDateTime();
        var fromTime = d + dayStartShifting;
        var toTime = fromTime.AddDays(1);

        // CancellationToken.None is passed here, so resolving the target user is not cut short
        // when the request is cancelled.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(tagActivityModel.UserId, CancellationToken.None).ConfigureAwait(false);

        var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken);
        var serverTagTimelineEnvironment = timeline.EnvironmentId is null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);
        // Access is checked with the Read access type against the owner, device display name and
        // environment of the server tag timeline. Failure throws rather than returning a status
        // code.
        var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(serverTagTimelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read);

        if (!hasAccess)
        {
            throw new SecurityException("Not allowed.");
        }

        // The submitted combination is split into single tags with a uniform casing. The Billable
        // label is then appended as one more tag when IsBillable is set.
        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagUtil.GetTagCombinationDisplayKeyFromName(tagActivityModel.TagCombination));

        if (tagActivityModel.IsBillable)
        {
            tags = tags.Append(TagLabels.Billable).ToArray();
        }

        var approvedTags = await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken);

        // The approval check covers the full tag list, including Billable. A rejection returns 406
        // before any lock is taken or data is read.
        if (!approvedTags.IsApproved(tags))
        {
            return StatusCode(406);
        }

        // The stored combination key is rebuilt from the checked tags, so it is the approved list
        // and not the raw text submitted.
        var tagCombination = TagUtil.GetDisplayKey(tags);

        // The lock lives until the method returns (using var), so the report read, the activity
        // read and the save all happen while the timeline is held. Acquisition is given 10
        // seconds.
        using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10));

        // The report is looked up by the PublishKey of the timeline returned by the lock, not the
        // one fetched earlier.
        var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey);

        // Reads this timeline's activities for the same day window and passes them to
        // SaveTagActivityAsync with the report.
        var activityResult = await _activityReader.GetBatchAsync(new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime), cancellationToken)
            .ConfigureAwait(false);

        // The last argument is the caller's username only when the timeline belongs to someone
        // else. It is null when users tag their own time.
        var result = await _tagService.SaveTagActivityAsync(
            timelineLock.Timeline,
            report,
            activityResult,
            tagActivityModel.ActivityId,
            tagCombination,
            tagActivityModel.Notes,
            tagActivityModel.ActivityTimeIntervals(timeZone),
            timelineLock.Timeline.OwnerId == _userAccessor.User.UserId ? null : _userAccessor.User.Username);

        // Each activity's groups are found through its GroupListId, which the code assumes is set.
        // Times are clamped to the day window, so an activity from 02:00 to 05:00 with a window
        // starting at 04:00 is shown as 04:00 to 05:00.
        var viewModelResult = new TimelineDetailsViewModel(timeline.TimelineKey, timeline.Schema.Type.Name, TimelinesViewHelper.GetTimelineTypeName(timeline), false, null, CreateGroups(result.ActivitiesAfterUpdate.GroupLists.Values, result.ActivitiesAfterUpdate.Groups),
            result.ActivitiesAfterUpdate.Activities.Values.Select(a => new TimelineDetailsActivityViewModel(a,
                    result.ActivitiesAfterUpdate.GroupLists[a.GroupListId!.Value].GroupIds.Select(d => result.ActivitiesAfterUpdate.Groups[d]),
                    a.StartTime < fromTime ? fromTime : a.StartTime,
                    a.EndTime > toTime ? toTime : a.EndTime))
                .OrderBy(a => a.StartTime)
                .ToArray());

        // Rows are assigned only when at least one activity exists.
        if (viewModelResult.Activities is not null && viewModelResult.Activities.Any())
        {
            TimelinesViewHelper.AssignActivityRows(viewModelResult.Activities);
        }

        return viewModelResult;
    }

    /// <summary>
    /// Removes one tag activity by id from the target user's server tag timeline. It uses the same
    /// user resolution, Read access check, lock and report lookup as SaveTag, but no tag approval
    /// step.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteTag")]
    public async Task DeleteTag(int activityId, int? userId)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return;
        }

        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None).ConfigureAwait(false);

        var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user);
        var serverTagTimelineEnvironment = timeline.EnvironmentId is null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId);
        var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(serverTagTimelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read);

        if (!hasAccess)
        {
            throw new SecurityException("Not allowed.");
        }

        using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10));
        var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey);

        await _tagService.DeleteTagActivityAsync(timelineLock.Timeline, report, activityId);
    }

    /// <summary>
    /// Deletes activities inside the submitted intervals from every timeline of each listed
    /// environment. It returns the new last change of each timeline that changed, or an empty array
    /// under ModifyNotAllowed.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("deleteDataByDay")]
    public async Task<TimelineLastChangeViewModel[]> DeleteDataByDay([FromBody] DeleteDataByDayModel deleteDataByDayModel)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return Array.Empty<TimelineLastChangeViewModel>();
        }
        if (deleteDataByDayModel.UserId is not null && deleteDataByDayModel.UserId != _userAccessor.User.UserId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);
        }

        var timeZone = _globalAppSettings.GetSnapshot().GetTimeZoneInfoOrLocal();
        // Intervals are converted with the configured time zone and rebuilt as DateTimeSeconds
        // intervals from their local start and end. The same selections are reused for every
        // timeline and for screenshot marking.
        var selections = deleteDataByDayModel.ActivityTimeIntervals(timeZone).Select(a => Interval.Create<DateTimeSeconds>(a.StartLocal, a.EndLocal)).ToArray();
        List<TimelineLastChangeViewModel> changedTimelines = new List<TimelineLastChangeViewModel>();

        foreach (var environmentId in deleteDataByDayModel.EnvironmentIds)
        {
            // The second argument is true only when no UserId was sent. When a UserId is present,
            // the next step keeps only timelines owned by that user.
            var timelinesResults = await _timelinesHandlerHelper.GetTimelinesAsync(null, deleteDataByDayModel.UserId is null, new[] { environmentId });

            if (deleteDataByDayModel.UserId is not null)
            {
                timelinesResults = new GetTimelinesResult(timelinesResults.Timelines.Where(a => a.OwnerId == deleteDataByDayModel.UserId).ToArray(), timelinesResults.TimelineEnvironments, timelinesResults.Users);
            }

            foreach (var timeline in timelinesResults.Timelines)
            {
                // Each timeline is locked on its own, and the lock is released at the end of its
                // loop iteration before the next timeline is locked.
                using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10));

                var result = await _activityService.DeleteActivitiesAsync(timelineLock.Timeline, selections);

                // Timelines where the deletion produced no change entries are left out. For the
                // others, the last returned change id is formatted as LastChange.
                if (result.Item2.Any())
                {
                    changedTimelines.Add(new TimelineLastChangeViewModel
                    {
                        TimelineKey = result.Item1.TimelineKey,
                        LastChange = result.Item2.Last().ChangeId.Format()
                    });
                }
            }
        }

        // Screenshot marking is started and not awaited (Forget), so the response can be sent
        // before it finishes. It uses the TagChanged reason and falls back to the caller when no
        // UserId is given.
        _screenshotsDeleteService.MarkScreenshotsForDeletionByIntervalAsync(deleteDataByDayModel.UserId ?? _userAccessor.User.UserId, deleteDataByDayModel.EnvironmentIds, selections, ScreenshotDeleteReason.TagChanged).Forget();

        return changedTimelines.ToArray();
    }

    /// <summary>
    /// Returns untagged time for one day, today when dayDate is null or empty, for the caller or a
    /// given user.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("untagged")]
    public async Task<object> GetUntagged(string? dayDate, int? userId, CancellationToken cancellationToken)
    {
        if (userId is not null && userId != _userAccessor.User.UserId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);
        }

        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        var date = string.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();
        var timelines = await GetTimelinesAsync(userId ?? _userAccessor.User.UserId, cancellationToken);

        // Timelines with a last change id have their Activity report awaited until it reaches that
        // change's sequence, each for up to 5 seconds. Timelines without any change are skipped,
        // so the query sees recent tag edits.
        var reports = timelines.Where(a => a.GetLastChangeId() is not null).Select(a => _reportService.WaitForReportAsync("Activity", a.PublishKey, a.GetLastChangeId()!.Value.Sequence, TimeSpan.FromSeconds(5), cancellationToken)).ToArray();

        await Task.WhenAll(reports);

        // From and to are the same date, so the query covers a single day shifted by the day start
        // shift.
        var result = await _untaggedTimeReports
            .GetAsync(new GetUntaggedTimeQuery(date, date, dayStartShift, userId ?? _userAccessor.User.UserId), cancellationToken)
            .ConfigureAwait(false);

        return DayViewUntaggedTimeViewModel.CreateFromResult(result, dayStartShift);
    }

    /// <summary>
    /// Stores which devices are shown and in what order, either in the main settings or for one
    /// other user.
    /// </summary>
    [Authorize]
    [HttpPost]
    [Route("saveDeviceOrder")]
    public async Task<ActionResult> SaveDeviceOrder([FromBody] SaveEnvironmentDisplaySettingsModel saveEnvironmentDisplaySettingsModel)
    {
        // The null-conditional lets a null body pass this check and reach the BadRequest below.
        if (saveEnvironmentDisplaySettingsModel?.UserId is not null && saveEnvironmentDisplaySettingsModel.UserId != _userAccessor.User.UserId)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);
        }

        if (saveEnvironmentDisplaySettingsModel == null)
        {
            return BadRequest("Nothing to save.");
        }

        if (saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel.Any(a => string.IsNullOrEmpty(a.EnvironmentId)))
        {
            return BadRequest("EnvironmentId must have a value.");
        }

        var serverEnvironmentId = _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId();

        // The server's own environment id may not appear in the list.
        if (saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel.Any(a => a.EnvironmentId == serverEnvironmentId))
        {
            return BadRequest("Cannot set order for server environment.");
        }

        var globalAppSettings = _globalAppSettings.GetSnapshot();
        var currentEnvironmentDisplaySettings = globalAppSettings.GetEnvironmentDisplay();
        // The order of the request is kept. Visible items get a null visibility and hidden ones
        // get Hidden.
        var environmentDisplaySettings = saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel.Select(a => new EnvironmentDisplayItem(a.EnvironmentId, a.IsVisible ? null : EnvironmentVisibility.Hidden)).ToArray();

        // The current settings come from the earlier snapshot, and the updater writes them back
        // only when CommitAsync runs.
        using var appSettingsUpdater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);

        // Without a UserId, the main Environments list is replaced and OtherUsers is carried over
        // as it was.
        if (saveEnvironmentDisplaySettingsModel.UserId is null)
        {
            appSettingsUpdater.SetEnvironmentDisplay(new EnvironmentDisplaySettings(environmentDisplaySettings, currentEnvironmentDisplaySettings?.OtherUsers));
        }
        else
        {
            // Any existing entry for this user is dropped before the new one is appended, so this
            // path leaves at most one entry per user. The main Environments list is kept.
            var otherUsers = (currentEnvironmentDisplaySettings?.OtherUsers ?? Array.Empty<EnvironmentDisplaySettingsForOtherUsers>()).Where(a => a.UserId != saveEnvironmentDisplaySettingsModel.UserId).ToArray();

            otherUsers = otherUsers.Append(new EnvironmentDisplaySettingsForOtherUsers(environmentDisplaySettings, saveEnvironmentDisplaySettingsModel.UserId!))
                .ToArray();

            appSettingsUpdater.SetEnvironmentDisplay(new EnvironmentDisplaySettings(currentEnvironmentDisplaySettings?.Environments, otherUsers));
        }

        await appSettingsUpdater.CommitAsync().ConfigureAwait(false);

        return Ok();
    }

    /// <summary>
    /// Builds one group view model per group list, resolving its group ids through the groups
    /// dictionary. The id is the group list id as text, name and billable state come from the
    /// groups, and the color gets a '#' prefix.
    /// </summary>
    private TimelineDetailsGroupViewModel[] CreateGroups(IEnumerable<ReportGroupList> groupListIds, IDictionary<int, ReportGroup> groups)
    {
        return groupListIds.Select(f => new
        {
            GroupList = f,
            Groups = f.GroupIds.Select(g => groups[g]).ToArray()
        }).Select(i => new TimelineDetailsGroupViewModel()
        {
            GroupId = i.GroupList.GroupListId.ToString(),
            DisplayName = TimelinesViewHelper.GetTagName(i.Groups),
            IsBillable = TimelinesViewHelper.IsTagBillable(i.Groups),
            Color = "#" + TagUtil.GetColor(i.GroupList.Color, i.Groups, d => d.Color, e => e.SkipColor)
        }).ToArray();
    }

    /// <summary>
    /// Loads every timeline and keeps only the Tag and Ticket schema timelines owned by the given
    /// user. Filtering happens in memory after the fetch.
    /// </summary>
    private async Task<Timeline[]> GetTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var schemaNames = new[]
        {
            ReportGroupTypeMap.GetSchemaName(ReportGroupType.Tag),
            ReportGroupTypeMap.GetSchemaName(ReportGroupType.Ticket)
        }.ToArray();

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken);

        return timelines.Where(a => schemaNames.Contains(a.Schema.Type.Name)).Where(a => a.OwnerId == userId).ToArray();
    }
}
