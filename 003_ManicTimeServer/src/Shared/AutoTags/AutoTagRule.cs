namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>Tags the time of the activities of a type of timeline that the query finds with the tag combination.</summary>
public record AutoTagRule(AutoTagRuleTimeline Timeline, string Query, string Tags);
