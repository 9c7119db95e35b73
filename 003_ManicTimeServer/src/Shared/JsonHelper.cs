namespace Oblatix.ManicTime.Shared;

public static class JsonHelper
{
    /// <summary>Milliseconds since 1970-01-01 UTC, as JavaScript keeps dates.</summary>
    public static double ToJsonDateTime(DateTimeOffset time) => time.ToUnixTimeMilliseconds();
}
