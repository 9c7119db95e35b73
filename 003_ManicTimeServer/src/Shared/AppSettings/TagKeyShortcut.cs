namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A key that tags with the given tags, as legacy user settings kept it.</summary>
public record TagKeyShortcut(string Key, string[] Tags);
