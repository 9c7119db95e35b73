namespace Oblatix.ManicTime.Shared;

public static class JsonHelper
{
    /// <summary>Milliseconds since 1970-01-01 UTC, as JavaScript keeps dates.</summary>
    public static double ToJsonDateTime(DateTimeOffset time) => time.ToUnixTimeMilliseconds();

    /// <summary>A device's local time as the timeline views keep it: milliseconds of that clock since 1970-01-01.</summary>
    public static double ToJsonDateTime(DateTime time) => (time - DateTime.UnixEpoch).TotalMilliseconds;

    public static DateTime FromJsonDateTime(long time) => new(DateTime.UnixEpoch.Ticks + time * TimeSpan.TicksPerMillisecond, DateTimeKind.Unspecified);
}
