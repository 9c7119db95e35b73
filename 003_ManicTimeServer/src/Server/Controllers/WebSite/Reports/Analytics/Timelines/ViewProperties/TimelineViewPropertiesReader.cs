using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>
/// The timelines view's layout: the server's own timelines (tags, auto tags) and the productivity timelines come
/// before the devices, under translated names; a device's timelines go in the order of <see cref="TimelineOrder"/>,
/// other types after them. Every timeline is shown.
/// </summary>
public class TimelineViewPropertiesReader : ITimelineViewPropertiesReader
{
    public const string ProductivityTimelineType = "Productivity";

    private static readonly string[] TimelineOrder =
    {
        ChangeLogSchemas.ComputerUsage.Type.Name, ChangeLogSchemas.Application.Type.Name, ChangeLogSchemas.Document.Type.Name, ProductivityTimelineType,
        ChangeLogSchemas.Tag.Type.Name, ChangeLogSchemas.AutoTag.Type.Name
    };

    private readonly GlobalAppSettings _appSettings;

    public TimelineViewPropertiesReader(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public EnvironmentViewProperties GetEnvironmentViewProperties(TimelineViewPropertiesKey key) =>
        key.EnvironmentId == null ? new EnvironmentViewProperties("timelines.productivity", 1)
        : key.EnvironmentId == _appSettings.GetSnapshot().GetEnvironmentEnvironmentId() ? new EnvironmentViewProperties("administration.deployment.server", 0)
        : new EnvironmentViewProperties(null, null);

    public TimelineViewProperties GetTimelineViewProperties(TimelineViewPropertiesKey key) =>
        new(true, Array.IndexOf(TimelineOrder, key.TimelineType) is var order and >= 0 ? order : TimelineOrder.Length);
}
