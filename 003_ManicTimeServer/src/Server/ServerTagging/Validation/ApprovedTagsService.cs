using Oblatix.ManicTime.Shared.Tags.Validation;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation;

public class ApprovedTagsService
{
    /// <summary>The tag combinations of a user's tag combination lists as the tags they approve.</summary>
    public ApprovedTagsContainer GetApprovedTagsContainer(string[][] tagCombinations) => new(tagCombinations);
}
