namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A timeline of the timelines view; with its activities and their groups when they were asked for.</summary>
public record TimelineDetailsViewModel(
    string TimelineKey,
    string SchemaName,
    string TimelineTypeName,
    bool IsPrivate,
    string LastChangeId,
    TimelineDetailsGroupViewModel[] Groups,
    TimelineDetailsActivityViewModel[] Activities);
