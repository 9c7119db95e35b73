namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A timeline a deletion changed, and the id of its last change after it.</summary>
public class TimelineLastChangeViewModel
{
    public TimelineLastChangeViewModel()
    {
    }

    public TimelineLastChangeViewModel(string timelineKey, string lastChange)
    {
        TimelineKey = timelineKey;
        LastChange = lastChange;
    }

    public string TimelineKey { get; set; }

    public string LastChange { get; set; }
}
