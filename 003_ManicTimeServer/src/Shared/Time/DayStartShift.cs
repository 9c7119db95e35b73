namespace Oblatix.ManicTime.Shared.Time;

/// <summary>The hour at which a day starts; times before it belong to the day before.</summary>
public enum DayStartShift
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
    Six = 6
}
