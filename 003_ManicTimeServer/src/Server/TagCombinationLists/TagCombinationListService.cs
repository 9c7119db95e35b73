using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

/// <summary>The tag combination lists a user tags from: the server's list, the same for every user.</summary>
public class TagCombinationListService
{
    private readonly ServerTagCombinationList _serverTagCombinationList;

    public TagCombinationListService(ServerTagCombinationList serverTagCombinationList)
    {
        _serverTagCombinationList = serverTagCombinationList;
    }

    public async Task<string[][]> GetUserTagCombinationsAsync(int userId, string username, CancellationToken cancellationToken)
    {
        var (tagCombinations, _) = await _serverTagCombinationList.GetAsync(cancellationToken).ConfigureAwait(false);
        return tagCombinations.Select(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination).ToArray();
    }
}
