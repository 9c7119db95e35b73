namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>
/// The tag combinations a user may tag with: with none given every combination is approved, else only those given
/// (labels such as billable aside, in any order and casing).
/// </summary>
public class ApprovedTagsContainer
{
    private readonly HashSet<string> _tagCombinations;

    public ApprovedTagsContainer(IEnumerable<string[]> tagCombinations)
    {
        _tagCombinations = tagCombinations.Select(GetKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public bool IsApproved(string[] tags) => _tagCombinations.Count == 0 || _tagCombinations.Contains(GetKey(tags));

    private static string GetKey(string[] tags) => string.Join(", ", TagUtil.GetDisplayNameWithoutLabels(tags).Order(StringComparer.OrdinalIgnoreCase));
}
