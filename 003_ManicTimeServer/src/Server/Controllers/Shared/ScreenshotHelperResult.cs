using Oblatix.ManicTime.Server.Screenshots;

namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>A screenshot list or thumbnail answer: the environment's screenshot document and the changes to the list since the timestamp given.</summary>
public record ScreenshotHelperResult(
    ScreenshotHelperErrorResult Error,
    ScreenshotDocument Document,
    (string updatedAfterTimestamp, ScreenshotListUpdateDiff[] updates)? Updates);
