/*
 * Creates an auto-tag timeline on behalf of a server user through the timeline service. The short
 * overload picks a fresh GUID string as the timeline key and hands off to the full overload. The
 * full overload builds an external create request from the current settings environment, sends it,
 * logs the result and returns the created timeline.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerAutoTagTimelineService
{
    private readonly ITimelineService _timelineService;
    private readonly GlobalAppSettings _globalAppSettings;

    public ServerAutoTagTimelineService(ITimelineService timelineService, GlobalAppSettings globalAppSettings)
    {
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
    }

    public Task<Timeline> CreateServerAutoTagTimelineAsync(ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken)
    {
        return CreateServerAutoTagTimelineAsync(Guid.NewGuid().ToString(), user, createdFromEnvironment, timelineProperties, cancellationToken);
    }

    public async Task<Timeline> CreateServerAutoTagTimelineAsync(string timelineKey, ServerUser user, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties, CancellationToken cancellationToken)
    {
        var settingsSnaphot = _globalAppSettings.GetSnapshot();
        var environmentInfo = settingsSnaphot.GetEnvironment();

        // Every auto-tag timeline created for one user carries the same single-instance key,
        // whatever its timeline key is. For example, user 42 always gets "autotag-42".
        var singleInstanceKey = GenerateServerAutoTagSingleInstanceKey(user.UserId);

        // The environment is built from the current system info plus the settings snapshot. The
        // createdFromEnvironment passed in by the caller is recorded separately, and configuration
        // and source are left null.
        var create = CreateTimeline.External(
            timelineKey: timelineKey,
            singleInstanceKey: singleInstanceKey,
            environment: SystemEnvironment.CreateCurrent(SystemInfo.Current, environmentInfo),
            authorUserId: user.UserId,
            jsonConfigurationString: null,
            schema: ChangeLogSchemas.AutoTag,
            properties: timelineProperties,
            createdFromEnvironment: createdFromEnvironment,
            source: null);

        var autotagTimeline = await _timelineService.CreateTimelineAsync(create, cancellationToken).ConfigureAwait(false);

        // Logging happens only after the create call completes, so a failed or cancelled create
        // writes no entry.
        ApplicationLog.WriteInfo($"Server autotag timeline '{create.TimelineKey}' created for user '{user.UserId}, {user.Username}'.");

        return autotagTimeline;
    }

    private string GenerateServerAutoTagSingleInstanceKey(int userId)
    {
        return $"autotag-{userId}";
    }
}
