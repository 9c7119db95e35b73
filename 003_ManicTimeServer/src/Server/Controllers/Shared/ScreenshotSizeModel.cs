namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>A screenshot's size in pixels.</summary>
public record ScreenshotSizeModel(int Width, int Height)
{
    public static ScreenshotSizeModel GetScreenshotSize(int width, int height) => new(width, height);
}
