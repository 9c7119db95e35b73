namespace Oblatix.ManicTime.Shared.SystemInformation;

public static class DotNetVersionFormatter
{
    /// <summary>The version numbers of .NET descriptions, comma separated: ".NET 10.0.1" gives "10.0.1".</summary>
    public static string FormatDotNetVersions(string installedDotNetVersions)
    {
        return string.Join(",", (installedDotNetVersions ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(description => description.Split(' ').Last()));
    }
}
