using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.ManicTime.Plugins.TagCombinationsStore;

/// <summary>A plug-in's tag combinations, kept by the server per plug-in and tenant.</summary>
public interface ITagCombinationStore
{
    Task SaveAsync(StoredTagCombinations? storedTagCombinations, CancellationToken cancellationToken = default);

    Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);

    Task<string?> GetETagAsync(CancellationToken cancellationToken = default);
}
