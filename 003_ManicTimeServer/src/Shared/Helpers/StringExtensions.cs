namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other)
    {
        return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static string[] SplitIntoLines(this string value, StringSplitOptions options)
    {
        return value.Split(new[] { "\r\n", "\n", "\r" }, options);
    }
}
