using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

public static class GetTimelinesForWebSiteHelper
{
    /// <summary>Leaves out the private (outside source) timelines of other users.</summary>
    public static GetTimelinesResult GetAllExceptOtherUsersExternalTimelines(GetTimelinesResult result, int userId) =>
        result with { Timelines = result.Timelines.Where(t => !t.IsTimelinePrivate() || t.OwnerId == userId).ToArray() };
}
