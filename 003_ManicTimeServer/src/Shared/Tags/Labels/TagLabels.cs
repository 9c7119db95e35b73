namespace Oblatix.ManicTime.Shared.Tags.Labels;

/// <summary>Labels: tags with a meaning of their own, put in a tag combination beside its tags.</summary>
public static class TagLabels
{
    /// <summary>Marks the time of a tag combination billable.</summary>
    public const string Billable = "$billable";

    public static readonly string[] All = { Billable };

    public static bool IsBillable(string tagCombination) => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination).Contains(Billable, StringComparer.OrdinalIgnoreCase);
}
