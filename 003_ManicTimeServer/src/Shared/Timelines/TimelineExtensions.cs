namespace Oblatix.ManicTime.Shared.Timelines;

public static class TimelineExtensions
{
    /// <summary>A timeline of an outside source is its owner's alone.</summary>
    public static bool IsTimelinePrivate(this Timeline timeline) => timeline.Source != null;

    public static string GetDeviceDisplayName(this Timeline timeline, TimelineEnvironment environment) =>
        environment?.DeviceName ?? timeline.CreatedFromEnvironment?.DeviceName ?? "";
}
