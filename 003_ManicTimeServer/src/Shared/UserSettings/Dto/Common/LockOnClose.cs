namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>Whether the client locks its database when its window is closed.</summary>
public enum LockOnClose
{
    Never,
    Always
}
