/*
 * Answers timeline queries for the API and the website. A non-empty key takes the single-timeline
 * path. Otherwise all timelines are fetched and narrowed by owner, environment, schema and
 * change-log rules, then by the current user's read access. Both paths return the matching
 * timelines with their environment records and a user lookup keyed by user id. The website variant
 * admits private timelines and passes the result, with the current user's id, through
 * GetTimelinesForWebSiteHelper before returning it. Republishing is allowed only for the owner,
 * once the configured minimum delay has passed since the last update.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Events;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public class TimelinesHandlerHelper
{
	private readonly ITimelineService _timelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly IUserDatabase _userDatabase;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly IUserAccessor _userAccessor;
	private readonly GlobalAppSettings _globalAppSettings;

	public TimelinesHandlerHelper(
		ITimelineService timelineService,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase,
		IUserDatabase userDatabase,
		TimelineServiceHelper timelineServiceHelper,
		IUserAccessor userAccessor,
		GlobalAppSettings globalAppSettings)
	{
		_timelineService = timelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_userDatabase = userDatabase;
		_timelineServiceHelper = timelineServiceHelper;
		_userAccessor = userAccessor;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// API entry point: private timelines are never included, and
	/// includeTimelinesWithoutPublicChangeLog is passed through unchanged. A null environmentIds
	/// becomes an empty array, which means no environment filter at all.
	/// </summary>
	public async Task<GetTimelinesResult> GetTimelinesAsync(
		string? timelineKey,
		bool ownedOnly,
		string[]? environmentIds,
		string? schemaName,
		bool includeTimelinesWithoutPublicChangeLog,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimelinesHandlerHelper.GetTimelines"))
		{
			// Only a non-empty key selects the single lookup, so an empty string falls through to
			// the full list.
			if (!string.IsNullOrEmpty(timelineKey))
			{
				return await GetSingleTimelineWithFilterAsync(
					timelineKey!,
					ownedOnly,
					environmentIds ?? Array.Empty<string>(),
					schemaName!,
					includeExternalSourceTimeline: false,
					cancellationToken).ConfigureAwait(false);
			}

			return await GetTimelinesWithFilterAsync(
				ownedOnly,
				environmentIds ?? Array.Empty<string>(),
				schemaName!,
				includeExternalSourceTimelines: false,
				includeTimelinesWithoutPublicChangeLog,
				cancellationToken).ConfigureAwait(false);
		}
	}
	
	public async Task<GetTimelinesResult> GetTimelinesForWebsiteAsync(
		string? timelineKey,
		bool ownedOnly,
		string[]? environmentIds,
		string? schemaName,
		CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimelinesHandlerHelper.GetTimelines"))
		{
			if (!string.IsNullOrEmpty(timelineKey))
			{
				var singleTimelineResult = await GetSingleTimelineWithFilterAsync(
					timelineKey!,
					ownedOnly,
					environmentIds ?? Array.Empty<string>(),
					schemaName!,
					includeExternalSourceTimeline: true,
					cancellationToken).ConfigureAwait(false);
				
				return GetTimelinesForWebSiteHelper.GetAllExceptOtherUsersExternalTimelines(singleTimelineResult, _userAccessor.User.UserId);
			}

			var filteredTimelines = await GetTimelinesWithFilterAsync(
				ownedOnly,
				environmentIds ?? Array.Empty<string>(),
				schemaName!,
				includeExternalSourceTimelines: true,
				includeTimelinesWithoutPublicChangeLog: false,
				cancellationToken).ConfigureAwait(false);
			
			return GetTimelinesForWebSiteHelper.GetAllExceptOtherUsersExternalTimelines(filteredTimelines, _userAccessor.User.UserId);
		}
	}

	private async Task<GetTimelinesResult> GetTimelinesWithFilterAsync(bool ownedOnly, string[] environmentIds,
		string? schemaName, bool includeExternalSourceTimelines, bool includeTimelinesWithoutPublicChangeLog, CancellationToken cancellationToken)
	{
		// The filters below build a lazy LINQ chain that runs only when ToArray is called before
		// the visibility check.
		var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).AsEnumerable();
		
		// Filter
		if (ownedOnly)
			timelines = timelines.Where(a => a.OwnerId == _userAccessor.User.UserId);
		if (environmentIds.Any())
			timelines = timelines.Where(a => a.EnvironmentId.IsAnyOf(environmentIds));
		if (!string.IsNullOrEmpty(schemaName))
			timelines = timelines.Where(a => a.Schema.Type.Name == schemaName);
		// The two flags choose the change-log rule. With both false, only timelines with a public
		// change log remain. With both true, no change-log filter applies.
		if (!includeExternalSourceTimelines && !includeTimelinesWithoutPublicChangeLog)
			timelines = timelines.Where(a => a.PublicChangeLog != null);

		var autoTagsEnabled = _globalAppSettings.GetSnapshot().Get<bool>("feature.autoTags");
		// Because && binds tighter than ||, autoTagsEnabled guards only the auto-tags schema test.
		// Private timelines and those with a change log pass regardless of the setting.
		if (includeExternalSourceTimelines && !includeTimelinesWithoutPublicChangeLog)
			timelines = timelines.Where(a => a.IsTimelinePrivate() || a.PublicChangeLog != null || a.Schema.Type.Name == "ManicTime/AutoTags" && autoTagsEnabled);
		// This keeps everything except private timelines that have no public change log.
		if (!includeExternalSourceTimelines && includeTimelinesWithoutPublicChangeLog)
			timelines = timelines.Where(a => a.PublicChangeLog != null || (a.PublicChangeLog == null && !a.IsTimelinePrivate()));
		
		var timelineEnvironments = await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// Filter timelines to only those that current user can see
		var result = (await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(timelines.ToArray(), cancellationToken).ConfigureAwait(false)).ToArray();
		var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId, a => a);
		return new GetTimelinesResult(result, timelineEnvironments, new ReadOnlyDictionary<int, ServerUser>(users));
	}
	
	private async Task<GetTimelinesResult> GetSingleTimelineWithFilterAsync(string timelineKey, bool ownedOnly,
		string[] environmentIds, string schemaName, bool includeExternalSourceTimeline, CancellationToken cancellationToken)
	{
		// This result carries a default (null) user lookup. The missing or private case below
		// instead returns an empty dictionary, so callers can see either form.
		var notFoundResult =
			new GetTimelinesResult(Array.Empty<Timeline>(), Array.Empty<TimelineEnvironment>(), default);

		var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		// When private timelines are not wanted, a private timeline is reported exactly like a
		// missing one.
		if (timeline == null || (!includeExternalSourceTimeline && timeline.IsTimelinePrivate()))
			return new GetTimelinesResult(Array.Empty<Timeline>(), Array.Empty<TimelineEnvironment>(),
				new ReadOnlyDictionary<int, ServerUser>(new Dictionary<int, ServerUser>()));

		if (environmentIds.Any() && !timeline.EnvironmentId.IsAnyOf(environmentIds))
			return notFoundResult;

		if (!string.IsNullOrEmpty(schemaName) && schemaName != timeline.Schema.Type.Name)
			return notFoundResult;

		if (ownedOnly && timeline.OwnerId != _userAccessor.User.UserId)
			return notFoundResult;

		// The environment record is needed for the device display name in the access check and is
		// also returned in the result.
		var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

		// The read-access check runs last, after the cheaper filters have already had a chance to
		// reject the timeline.
		if (!await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken).ConfigureAwait(false))
			return notFoundResult;
		
		// Only the owner's user record is loaded, unlike the full user list in the multi-timeline
		// path.
		var usersList = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
		var result = usersList.ToDictionary(a => a.UserId, a => a);

		return new GetTimelinesResult(new[] { timeline }, new[] { timelineEnvironment },
			new ReadOnlyDictionary<int, ServerUser>(result));
	}

	/// <summary>
	/// Returns true only when userId owns the timeline and the time since its last update is at
	/// least the configured minimum republish time. A negative setting always yields false. For
	/// example, with a minimum of 10 minutes, an update 12 minutes ago gives true and one 5 minutes
	/// ago gives false.
	/// </summary>
	public bool CanTimelineBeRepublished(Timeline timeline, int userId)
	{
		if (timeline.OwnerId != userId)
			return false;

		var settingSnapshot = _globalAppSettings.GetSnapshot();
		var repeatRequestDelay = settingSnapshot.GetGeneralMinRepublishTime();
		
		var modificationDelay = DateTime.UtcNow - timeline.LastUpdate.UpdatedUtcTime;
		return repeatRequestDelay >= TimeSpan.Zero && modificationDelay >= repeatRequestDelay;
	}
}
