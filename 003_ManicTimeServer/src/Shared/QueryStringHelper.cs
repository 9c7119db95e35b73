using System.Collections.Specialized;

namespace Oblatix.ManicTime.Shared;

public static class QueryStringHelper
{
    /// <summary>name=value pairs joined by '&amp;', both escaped; a null value gives an empty one.</summary>
    public static string CreateQueryString(NameValueCollection values)
    {
        return string.Join("&", values.AllKeys.Select(key => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(values[key] ?? "")));
    }

    /// <summary>The text of an escaped query-string value ('+' is a space).</summary>
    public static string UrlDecode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
}
