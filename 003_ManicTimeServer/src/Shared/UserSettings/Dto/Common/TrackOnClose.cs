namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>What the client does about tracking when its window is closed.</summary>
public enum TrackOnClose
{
    Ask,
    KeepTracking,
    StopTracking
}
