namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>The timelines a rule reads: its user's timelines of the schema ("ManicTime/Applications").</summary>
public record AutoTagRuleTimeline(string SchemaName);
