namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A key that tags with the given tags (setting tagging.keyShortcuts).</summary>
public record TagShortcut(string Key, string[] Tags)
{
    public static TagShortcut FromTagKeyShortcut(TagKeyShortcut shortcut) => new(shortcut.Key, shortcut.Tags);
}
