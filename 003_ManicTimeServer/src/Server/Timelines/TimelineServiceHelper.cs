using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>
/// Which timelines the signed-in user may see and change: their own, and with ViewTimelines every user's (but
/// other users' private timelines); changing another user's content takes EditContent.
/// </summary>
public class TimelineServiceHelper
{
    private readonly ITimelineService _timelineService;
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public TimelineServiceHelper(ITimelineService timelineService, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _timelineService = timelineService;
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(CancellationToken cancellationToken) =>
        await GetTimelinesVisibleToCurrentUserAsync(await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

    public Task<Timeline[]> GetTimelinesVisibleToCurrentUserAsync(Timeline[] timelines, CancellationToken cancellationToken) =>
        Task.FromResult(timelines.Where(t => t.OwnerId == _userAccessor.User.UserId || !t.IsTimelinePrivate() && IsAuthorized(Operation.ViewTimelines)).ToArray());

    public Task<bool> HasAccessToTimelineAsync(int ownerId, string deviceDisplayName, string environmentId, TimelineAccessType accessType, CancellationToken cancellationToken = default) =>
        Task.FromResult(ownerId == _userAccessor.User.UserId || IsAuthorized(accessType == TimelineAccessType.Read ? Operation.ViewTimelines : Operation.EditContent));

    /// <summary>The timelines on which the user may do <paramref name="operation"/>: their own, or all with it.</summary>
    public Task<IEnumerable<Timeline>> GetAuthorizedTimelinesAsync(Timeline[] timelines, Operation operation, CancellationToken cancellationToken) =>
        Task.FromResult(timelines.Where(t => t.OwnerId == _userAccessor.User.UserId || IsAuthorized(operation)));

    private bool IsAuthorized(Operation operation) => _authorizationTokenAccessor.Token.IsAuthorized(operation);
}
