using Oblatix.ManicTime.Server.Screenshots;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// An environment's screenshots: the last one uploaded, and the screenshots whose file or thumbnail came or went
/// since the list of <c>updatedAfterTimestamp</c> (all of the range on a first request), with the timestamp to ask with next.
/// </summary>
public class V3ScreenshotsResource
{
    public string EnvironmentId { get; set; }

    public DateTimeOffset LastScreenshotTime { get; set; }

    public long LastSequence { get; set; }

    public string UpdatedAfterTimestamp { get; set; }

    public ScreenshotListUpdateDiff[] Screenshots { get; set; }

    public static V3ScreenshotsResource Create(ScreenshotDocument document, (string updatedAfterTimestamp, ScreenshotListUpdateDiff[] updates)? updates) => new()
    {
        EnvironmentId = document.EnvironmentId,
        LastScreenshotTime = document.ScreenshotTime,
        LastSequence = document.Sequence,
        UpdatedAfterTimestamp = updates?.updatedAfterTimestamp,
        Screenshots = updates?.updates ?? Array.Empty<ScreenshotListUpdateDiff>()
    };
}
