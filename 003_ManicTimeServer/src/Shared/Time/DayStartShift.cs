namespace Oblatix.ManicTime.Shared.Time;

/// <summary>The hour at which a day starts (0 to 6); times before it belong to the day before.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(Json.DayStartShiftJsonConverter))]
public readonly record struct DayStartShift(int Hours)
{
    public static readonly DayStartShift Zero = new(0);

    public static implicit operator TimeSpan(DayStartShift shift) => TimeSpan.FromHours(shift.Hours);

    public static explicit operator int(DayStartShift shift) => shift.Hours;

    public static explicit operator sbyte(DayStartShift shift) => (sbyte)shift.Hours;
}
