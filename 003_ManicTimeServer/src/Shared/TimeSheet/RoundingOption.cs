namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>How a timesheet rounds its durations to the rounding accuracy.</summary>
public enum RoundingOption
{
    Nearest,
    Up,
    Down
}
