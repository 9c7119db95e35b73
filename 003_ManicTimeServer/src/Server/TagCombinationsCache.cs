using System.Collections.Concurrent;
using Oblatix.ManicTime.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The plug-ins' tag combinations per user, kept while plugins.cacheEnabled is on, until a plug-in changes them; a null
/// user id (one tenant for all) stands for every user.
/// </summary>
public class TagCombinationsCache
{
    private readonly ConcurrentDictionary<int, StoredTagCombination[]> _cache = new();
    private readonly GlobalAppSettings _appSettings;
    private readonly PluginManager _pluginManager;

    public TagCombinationsCache(GlobalAppSettings appSettings, PluginManager pluginManager)
    {
        _appSettings = appSettings;
        _pluginManager = pluginManager;
    }

    public async Task<StoredTagCombination[]> GetAsync(int? userId, Func<Task<StoredTagCombination[]>> load)
    {
        if (userId == null || !_appSettings.GetSnapshot().Get<bool>("plugins.cacheEnabled"))
            return await load().ConfigureAwait(false);
        if (_cache.TryGetValue(userId.Value, out var cached))
            return cached;
        return _cache[userId.Value] = await load().ConfigureAwait(false);
    }

    public void InvalidateCache(int? userId)
    {
        if (userId == null)
            _cache.Clear();
        else
            _cache.TryRemove(userId.Value, out _);
    }

    /// <summary>Forgets the tenant's plug-in tag combinations and deletes those the plug-ins stored for it.</summary>
    public async Task DeleteFromCacheAndDatabaseAsync(int? userId)
    {
        InvalidateCache(userId);
        foreach (var store in _pluginManager.GetServices<ITagCombinationStore>())
            await store.DeleteAsync().ConfigureAwait(false);
    }
}
