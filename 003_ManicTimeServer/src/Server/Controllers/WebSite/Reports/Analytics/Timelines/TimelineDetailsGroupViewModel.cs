namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A group of a timeline's activities: an application, a document, a tag combination.</summary>
public class TimelineDetailsGroupViewModel
{
    public string GroupId { get; set; }

    public string Key { get; set; }

    public byte ReportGroupType { get; set; }

    public string DisplayName { get; set; }

    public string Color { get; set; }

    public string IconHash { get; set; }

    public bool IsBillable { get; set; }
}
