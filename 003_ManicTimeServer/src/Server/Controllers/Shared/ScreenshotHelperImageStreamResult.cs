namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>A screenshot's image, with its file extension (without the dot), or why it can't be had.</summary>
public record ScreenshotHelperImageStreamResult(ScreenshotHelperErrorResult Error, Stream Stream, string Extension);
