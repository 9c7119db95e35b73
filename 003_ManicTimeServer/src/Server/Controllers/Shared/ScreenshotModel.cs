namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>
/// A screenshot in the web UI's lists: its local time, size, whether the application changed with it, the URLs of its
/// image and thumbnail (none while there is none), and its time's offset from UTC in hours.
/// </summary>
public record ScreenshotModel(DateTime? Time, ScreenshotSizeModel Size, bool ApplicationChanged, string Url, string ThumbnailUrl, int OffsetHours);
