using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory.Helpers;

public static class AutoTagActivityHelper
{
    /// <summary>
    /// The activities the rules may tag, by timeline: those that are active (away time is not tagged) and that
    /// <paramref name="isEnabled"/> allows, when given.
    /// </summary>
    public static Dictionary<string, ActivityReportActivity[]> CreateAutoTagSourceActivities(Dictionary<string, ActivityReportActivity[]> activitiesByTimelineKey,
        Func<ActivityReportActivity, bool> isEnabled) =>
        activitiesByTimelineKey.ToDictionary(t => t.Key, t => t.Value.Where(a => a.IsActive && (isEnabled == null || isEnabled(a))).ToArray());
}
