namespace Oblatix.ManicTime.Server;

/// <summary>What counts as active (work) time.</summary>
public enum ActiveTimeSource
{
    ComputerUsage,
    Tags,
    Both
}
