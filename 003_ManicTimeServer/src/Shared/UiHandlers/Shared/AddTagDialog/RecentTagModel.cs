using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>A tag combination to offer (its labels aside), with the notes it was used with and how many times.</summary>
public record RecentTagModel(string[] Tags, string TagCombination, string Notes, int UseCount, string Color, bool IsBillable)
{
    public static RecentTagModel Create(string[] tags, string notes, int useCount, string color, bool isBillable)
    {
        var displayTags = TagUtil.GetDisplayNameWithoutLabels(tags);
        return new RecentTagModel(displayTags, string.Join(", ", displayTags), notes, useCount, color, isBillable);
    }
}
