namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>The tag combinations desktop clients offer their users ("project, task").</summary>
public class V3TagCombinationListResource
{
    /// <summary>
    /// Each element is one whole combination, not a single tag.
    /// </summary>
    public string[] TagCombinations { get; set; }
}
