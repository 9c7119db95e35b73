namespace Oblatix.ManicTime.Server.Settings;

/// <summary>What counts as active (work) time.</summary>
public enum ActiveTimeSource
{
    ComputerUsage,
    Tags,
    Both
}
