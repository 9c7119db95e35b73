namespace Oblatix.ManicTime.Shared;

/// <summary>A calendar day.</summary>
public readonly record struct Date(int Year, int Month, int Day)
{
    public DateTime StartDateTime() => new(Year, Month, Day);
}
