using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>
/// Tags for a day's time (<see cref="Date"/> yyyy-MM-dd) of the caller or of <see cref="UserId"/>: the selected time
/// ranges, or the tag activity <see cref="ActivityId"/>.
/// </summary>
public class TagActivityModel
{
    public string Date { get; set; }

    public int? UserId { get; set; }

    public string TagCombination { get; set; }

    public bool IsBillable { get; set; }

    public int? ActivityId { get; set; }

    public string Notes { get; set; }

    public TimeIntervalModel[] TimeIntervals { get; set; } = Array.Empty<TimeIntervalModel>();

    /// <summary>The time ranges in the time zone (the local time the tags are kept in).</summary>
    public ActivityTimeInterval[] ActivityTimeIntervals(TimeZoneInfo timeZone) =>
        TimeIntervals.Select(i => new ActivityTimeInterval(TimeZoneInfo.ConvertTime(i.Start, timeZone), TimeZoneInfo.ConvertTime(i.End, timeZone))).ToArray();
}
