namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>Error codes of the screenshot list's answers.</summary>
public static class ScreenshotListErrorCodes
{
    /// <summary>The list state an incremental request names is gone: the client asks for the whole list again.</summary>
    public const string ExpiredTimestamp = "ExpiredTimestamp";
}
