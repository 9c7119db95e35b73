namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory.Helpers;

public static class ClientAutoTagSettingsDependenciesHelper
{
    /// <summary>
    /// The timelines, of the referenced ones, whose activities the rules read (those the whitelist allows), and the
    /// user's tag timeline when its time is left out.
    /// </summary>
    public static string[] GetTimelinesItDependsOn(ClientAutoTagSettings settings, string[] referencedTimelineKeys, string tagTimelineKey,
        Func<AutoTagRuleTimeline, string[]> getRuleTimelineKeys)
    {
        var keys = settings.Rules.SelectMany(r => getRuleTimelineKeys(r.Timeline)).Where(k => referencedTimelineKeys.Contains(k) && settings.IsTimelineAllowed(k));
        if (settings.Options.ExcludeTaggedTime && tagTimelineKey != null)
            keys = keys.Append(tagTimelineKey);
        return keys.Distinct().ToArray();
    }
}
