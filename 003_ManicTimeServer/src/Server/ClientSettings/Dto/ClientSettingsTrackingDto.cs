namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsTrackingDto
{
    public bool? AllowOffTheRecord { get; set; }

    /// <summary>Minutes without input after which the user counts as away.</summary>
    public int? AwayWhenInactiveFor { get; set; }

    public bool? TrackPrivateBrowsing { get; set; }

    public ClientSettingsTrackingTrackingListDto TrackingLists { get; set; }

    public ClientSettingsTrackingScheduleDto Schedule { get; set; }
}
