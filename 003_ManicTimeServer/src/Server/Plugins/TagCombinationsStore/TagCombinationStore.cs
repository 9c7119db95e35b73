/*
 * Gives one plugin access to its own tag combination list by forwarding each call to
 * TagCombinationListDatabase with that plugin's id. The database further scopes every read and
 * write to the current tenant's user, so different plugins and users never share a list.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationStore : Oblatix.ManicTime.Plugins.TagCombinationsStore.ITagCombinationStore
{
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly string _pluginId;

    public TagCombinationStore(
        TagCombinationListDatabase tagCombinationListDatabase,
        PluginContext pluginContext)
    {
        _tagCombinationListDatabase = tagCombinationListDatabase;
        // Captured once at construction, so every call from this instance targets the same
        // plugin's list.
        _pluginId = pluginContext.Spec.Id;
    }

    public async Task SaveAsync(StoredTagCombinations? storedTagCombinations, CancellationToken cancellationToken = default)
    {
        // The saved list returned by the database is discarded; callers get only completion or an
        // exception.
        await _tagCombinationListDatabase.SaveAsync(storedTagCombinations, _pluginId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default)
    {
        var tagCombinationList = await _tagCombinationListDatabase.GetAsync(_pluginId, cancellationToken).ConfigureAwait(false);
        // Returns only the combinations, dropping owner and timestamp; null when no list exists.
        return tagCombinationList?.TagCombinations;
    }

    public async Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        await _tagCombinationListDatabase.DeleteAsync(_pluginId, cancellationToken).ConfigureAwait(false);
    }

    public Task<string?> GetETagAsync(CancellationToken cancellationToken = default)
    {
        // The database task is returned directly, since nothing here needs to run after it.
        return _tagCombinationListDatabase.GetETagAsync(_pluginId, cancellationToken);
    }
}
