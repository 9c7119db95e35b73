namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>An auto-tag timeline's rules (its "AutoTagsSettings" property, JSON).</summary>
public record AutoTagSettings(AutoTagRule[] Rules);
