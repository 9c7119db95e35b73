namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A time of day in whole seconds after midnight (0 to 86399); a day's end, 24:00, is 00:00.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(Json.TimeOnlySecondsJsonConverter))]
public readonly record struct TimeOnlySeconds : IComparable<TimeOnlySeconds>
{
    public const long SecondsPerDay = 86400;

    public TimeOnlySeconds(long seconds)
    {
        Seconds = (seconds % SecondsPerDay + SecondsPerDay) % SecondsPerDay;
    }

    public long Seconds { get; }

    public static TimeOnlySeconds FromTimeOfDay(TimeSpan timeOfDay) => new((long)Math.Round(timeOfDay.TotalSeconds));

    public TimeSpanSeconds ToTimeSpanSeconds() => new(Seconds);

    public TimeSpan ToTimeSpan() => (TimeSpan)this;

    public int CompareTo(TimeOnlySeconds other) => Seconds.CompareTo(other.Seconds);

    /// <summary>The time from <paramref name="b"/> forward to <paramref name="a"/>, over midnight when a is earlier.</summary>
    public static TimeSpanSeconds operator -(TimeOnlySeconds a, TimeOnlySeconds b) => new(((a.Seconds - b.Seconds) % SecondsPerDay + SecondsPerDay) % SecondsPerDay);

    public static TimeOnlySeconds operator +(TimeOnlySeconds a, TimeSpanSeconds b) => new(a.Seconds + b.Seconds);

    public static explicit operator TimeSpan(TimeOnlySeconds value) => TimeSpan.FromSeconds(value.Seconds);

    public override string ToString() => ((TimeSpan)this).ToString();
}
