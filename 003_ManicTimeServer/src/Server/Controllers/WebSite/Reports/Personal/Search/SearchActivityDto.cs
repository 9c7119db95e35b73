/*
 * Turns one activity-report activity into a flat search-result record of strings and numbers.
 * Create takes the title parts, report group type, key, color and icon from the activity's Group
 * when there is one and falls back to its GroupList; GetColor applies the same fallback to color.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

public record SearchActivityDto(
int ActivityId,
string Date,
string Device,
string Title,
string Start,
string End,
double Duration,
int ReportGroupType,
string ColorGroupKey,
string Color,
string IconHash,
bool IsBillable)
{
public static SearchActivityDto Create(ActivityReportActivity activity)
{
return new SearchActivityDto
(
activity.ActivityId,
activity.StartTime.Date.ToString("s"),
activity.Timeline.EnvironmentId,
activity.GroupListId != null
? TagUtil.GetTagCombinationDisplayName(activity.Name)
: string.IsNullOrEmpty(activity.Name)
? activity.Group.Name
: activity.Name,
activity.StartTime.ToString("s"),
activity.EndTime.ToString("s"),
(activity.EndTime.DateTime - activity.StartTime.DateTime).TotalSeconds,
activity.Group?.ReportGroupType ?? activity.GroupList.ReportGroupType,
activity.Group?.Key ?? activity.GroupList.Key,
GetColor(activity),
activity.Group?.Icon16 == null
? GetColor(activity)
: HashHelper.GetIconHash(activity.Group.Icon16),
activity.IsBillable ?? activity.Group?.IsBillable ?? false
);
}

private static string GetColor(ActivityReportActivity a)
{
return a.Group?.Color ?? TagUtil.GetColor(a.GroupList.Color, a.GroupList.Groups, c => c.Color, d => d.SkipColor);
}
}
