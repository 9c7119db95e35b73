namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>The days and hours a client tracks, as a deployment file gives them.</summary>
public class TrackingScheduleDto
{
    public Day[] Days { get; set; }
}
