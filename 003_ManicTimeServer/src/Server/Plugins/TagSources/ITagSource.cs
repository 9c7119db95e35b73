using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.ManicTime.Server.Plugins.TagSources;

/// <summary>A plug-in's source of tag combinations: those it offers the current user, and a refresh from its outside data.</summary>
public interface ITagSource
{
    IAsyncEnumerable<StoredTagCombination> GetTagCombinationsAsync(CancellationToken cancellationToken);

    Task UpdateAsync(CancellationToken cancellationToken);
}
