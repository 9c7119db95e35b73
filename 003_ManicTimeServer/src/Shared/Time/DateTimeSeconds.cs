namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A local date and time in whole seconds.</summary>
public readonly record struct DateTimeSeconds : IComparable<DateTimeSeconds>
{
    public DateTimeSeconds(DateTime value)
    {
        Value = new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
    }

    public DateTime Value { get; }

    public DateOnly Date => DateOnly.FromDateTime(Value);

    public TimeOnlySeconds TimeOfDay => TimeOnlySeconds.FromTimeOfDay(Value.TimeOfDay);

    public int CompareTo(DateTimeSeconds other) => Value.CompareTo(other.Value);

    public static bool operator <(DateTimeSeconds a, DateTimeSeconds b) => a.Value < b.Value;

    public static bool operator >(DateTimeSeconds a, DateTimeSeconds b) => a.Value > b.Value;

    public static bool operator <=(DateTimeSeconds a, DateTimeSeconds b) => a.Value <= b.Value;

    public static bool operator >=(DateTimeSeconds a, DateTimeSeconds b) => a.Value >= b.Value;

    public static TimeSpanSeconds operator -(DateTimeSeconds a, DateTimeSeconds b) => new((long)(a.Value - b.Value).TotalSeconds);

    public static DateTimeSeconds operator +(DateTimeSeconds a, TimeSpanSeconds b) => new(a.Value.AddSeconds(b.Seconds));

    public static implicit operator DateTimeSeconds(DateTime value) => new(value);

    public static implicit operator DateTime(DateTimeSeconds value) => value.Value;

    /// <summary>The date of the day that starts at the shift hour and holds this time.</summary>
    public DateOnly ShiftedStartDate(DayStartShift dayStartShift) => DateOnly.FromDateTime(Value - (TimeSpan)dayStartShift);

    /// <summary>The date of the day that starts at the shift hour and that this time ends: an end at the hour ends the day before.</summary>
    public DateOnly ShiftedEndDate(DayStartShift dayStartShift) => DateOnly.FromDateTime(Value - (TimeSpan)dayStartShift - TimeSpan.FromSeconds(1));

    public override string ToString() => Value.ToString("s");
}
