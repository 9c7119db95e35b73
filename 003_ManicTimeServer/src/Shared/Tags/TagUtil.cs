using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>Tag combinations are tags joined with ", "; a tag is the same tag whatever its casing.</summary>
public static class TagUtil
{
    public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination) =>
        (tagCombination ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>The tags of a combination as shown: without labels, joined with ", ".</summary>
    public static string GetDisplayName(IEnumerable<string> tags) => string.Join(", ", GetDisplayNameWithoutLabels(tags));

    public static string GetTagCombinationDisplayName(string tagCombination) => GetDisplayName(GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination));

    /// <summary>The tag combination of the tags: the tags joined with ", ".</summary>
    public static string GetDisplayKey(this IEnumerable<string> tags) => string.Join(", ", tags);

    /// <summary>The tag combination a name (tags as typed) stands for: its tags trimmed, each once.</summary>
    public static string GetTagCombinationDisplayKeyFromName(this string name) => name.GetAllSingleTagsInSingleCasingFromTagCombination().GetDisplayKey();

    public static string[] GetDisplayNameWithoutLabels(IEnumerable<string> tags) => tags.Where(t => !TagLabels.All.Contains(t, StringComparer.OrdinalIgnoreCase)).ToArray();

    /// <summary>The color of a tag combination or tag: its own, else that of the first of its groups that has one and does not skip it.</summary>
    public static string GetColor<T>(string color, IEnumerable<T> groups, Func<T, string> getColor, Func<T, bool> skipColor) =>
        !string.IsNullOrEmpty(color) ? color : groups?.Where(g => !skipColor(g)).Select(getColor).FirstOrDefault(c => !string.IsNullOrEmpty(c));
}
