namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>Time ranges to delete from the devices' timelines of the caller or of <see cref="UserId"/>.</summary>
public class DeleteDataByDayModel
{
    public int? UserId { get; set; }

    public string[] EnvironmentIds { get; set; } = Array.Empty<string>();

    public TimeIntervalModel[] TimeIntervals { get; set; } = Array.Empty<TimeIntervalModel>();

    /// <summary>The time ranges as the local times of the time zone.</summary>
    public (DateTime StartLocal, DateTime EndLocal)[] ActivityTimeIntervals(TimeZoneInfo timeZone) =>
        TimeIntervals.Select(i => (TimeZoneInfo.ConvertTime(i.Start, timeZone).DateTime, TimeZoneInfo.ConvertTime(i.End, timeZone).DateTime)).ToArray();
}
