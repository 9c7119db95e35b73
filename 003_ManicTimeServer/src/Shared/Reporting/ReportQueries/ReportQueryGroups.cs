using System.Globalization;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>The groups a report counts a timeline's time of a day in, by how the report groups.</summary>
public static class ReportQueryGroups
{
    /// <summary>The group id of a report that does not group.</summary>
    public const string AllGroupId = "0";

    /// <summary>
    /// The owner ("userId"), the owner's device ("userId;environmentId"), each team of the owner ("teamId"), the
    /// day ("yyyy-MM-dd"), or all in one.
    /// </summary>
    public static string[] GetGroupIds(CommonReportTimeline timeline, GroupByUnit groupBy, Team[] teams, Date day) => groupBy switch
    {
        GroupByUnit.User => new[] { timeline.Owner.UserId.ToString(CultureInfo.InvariantCulture) },
        GroupByUnit.TeamMember => new[] { timeline.Owner.UserId.ToString(CultureInfo.InvariantCulture) + ";" + timeline.Timeline.EnvironmentId },
        GroupByUnit.Team => teams.Where(t => t.Members.Any(m => m.UserId == timeline.Owner.UserId && (m.EnvironmentId == null || m.EnvironmentId == timeline.Timeline.EnvironmentId)))
            .Select(t => t.TeamId.ToString(CultureInfo.InvariantCulture)).ToArray(),
        GroupByUnit.Day => new[] { day.StartDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
        _ => new[] { AllGroupId }
    };
}
