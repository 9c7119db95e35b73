using Oblatix.ManicTime.Server.Screenshots;

namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>A device's screenshots that came, went or got a thumbnail since the list of <see cref="UpdatedAfterTimestamp"/>'s predecessor.</summary>
public record ScreenshotListModel(string EnvironmentId, ScreenshotModel[] Screenshots, string UpdatedAfterTimestamp)
{
    public static ScreenshotListModel CreateListScreenshots(ScreenshotDocument document, ScreenshotModel[] screenshots, string updatedAfterTimestamp) =>
        new(document.EnvironmentId, screenshots ?? Array.Empty<ScreenshotModel>(), updatedAfterTimestamp);
}
