namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Whether a custom work time setting follows the server's, is turned off, or has its own value.</summary>
public enum CustomWorkTimeSetingsType
{
    Default,
    Disabled,
    Custom
}
