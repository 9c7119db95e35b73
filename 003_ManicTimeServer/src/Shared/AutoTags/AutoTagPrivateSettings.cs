namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>
/// What an auto-tag timeline's user keeps to themselves (its "AutoTagsPrivateSettings" property, JSON): the timelines its
/// rules may read (all of the rules' types when none), and the user's own values.
/// </summary>
public record AutoTagPrivateSettings(AutoTagTimelineWhitelistItem[] TimelineWhitelist, Dictionary<string, string> Values);
