namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>When an activity happened, in the local time of the device that tracked it.</summary>
public record ActivityTimeInterval(DateTimeOffset Start, DateTimeOffset End)
{
    public const string FieldName = "timeInterval";

    public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset? start, DateTimeOffset? end) =>
        start == null || end == null || end < start ? null : new ActivityTimeInterval(start.Value, end.Value);

    public KeyValuePair<string, object> CreateFieldValue() => new(FieldName, this);
}
