/*
 * Persists one tag combination list per plugin and user in the shared document database. Reads
 * load every document of this type and filter in memory by plugin id and the current tenant's user
 * id, while GetETagAsync reads only metadata. Saves and deletes take a keyed lock on
 * "pluginId/userId" and then re-read the list to choose between create, update or doing nothing.
 * Configure must run before use: it sets the document id, the index that packs plugin id and ETag,
 * and how fields left out of the stored body are refilled from metadata on load.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly ITenantAccessor _tenantAccessor;
    /// <summary>
    /// Evaluated on each access, so every call sees whatever tenant the accessor holds at that
    /// moment.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant;
    /// <summary>
    /// Keyed by "pluginId/userId", so saves and deletes of the same list wait on each other.
    /// </summary>
    private readonly AsyncLockWithKey _updateLock = new(true);

    public TagCombinationListDatabase(DocumentDatabase documentDatabase, ITenantAccessor tenantAccessor)
    {
        _documentDatabase = documentDatabase;
        _tenantAccessor = tenantAccessor;
    }

    public async Task<TagCombinationList?> GetAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(TagCombinationListDatabase) + "." + nameof(GetAsync));
        // Loads all documents of this type; the plugin and user filter is applied in memory below.
        var documents = await _documentDatabase
            .GetAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken)
            .ConfigureAwait(false);

        // Returns null when this user has no list for the plugin, and throws if more than one
        // document matches.
        var document = documents.SingleOrDefault(a => a.PluginId == pluginId && a.OwnerId == Tenant.UserId);
        return document?.CreateFromDocument();
    }

    public async Task<TagCombinationList?> SaveAsync(StoredTagCombinations? tagCombinations, string pluginId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(TagCombinationListDatabase) + "." + nameof(SaveAsync));
        // Held across the whole read-then-write, so two concurrent saves cannot both see no list
        // and both create one.
        using var __ = await _updateLock.LockAsync($"{pluginId}/{Tenant.UserId}", cancellationToken).ConfigureAwait(false);

        var tenant = Tenant.UserId;
        var existing = await GetAsync(pluginId, cancellationToken).ConfigureAwait(false);
        // True both when no list exists and when the loaded one carries no timestamp; either way a
        // new document is created.
        if (existing?.Timestamp == null)
        {
            var newDocument = TagCombinationList
                .CreateNew(pluginId, tagCombinations)
                .CreateDocument(tenant);
            var created = await _documentDatabase
                .CreateAsync(newDocument, cancellationToken)
                .ConfigureAwait(false);
            return created.CreateFromDocument();
        }
        else
        {
            if (existing.OwnerId != tenant)
            {
                throw new DBConcurrencyException($"Plugin tag combination {pluginId}/{tenant} not found");
            }

            // The record copy keeps the stored owner, plugin id and timestamp and replaces only
            // the combinations; passing null stores a list with no combinations.
            var updatedDocument = existing with {TagCombinations = tagCombinations};
            var updated = await _documentDatabase
                .UpdateAsync(updatedDocument.CreateDocument(tenant), cancellationToken)
                .ConfigureAwait(false);
            return updated.CreateFromDocument();
        }
    }

    public async Task DeleteAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(TagCombinationListDatabase) + "." + nameof(DeleteAsync));
        using var __ = await _updateLock.LockAsync($"{pluginId}/{Tenant.UserId}", cancellationToken).ConfigureAwait(false);

        var existing = await GetAsync(pluginId, cancellationToken).ConfigureAwait(false);
        // Nothing to delete when the user has no list for this plugin, so deleting twice does
        // nothing the second time.
        if (existing == null || existing.OwnerId != Tenant.UserId)
        {
            return;
        }

        // Rebuilds the id that Configure computes: plugin "p1" with user 42 gives "p1/42", and
        // with no user just "p1".
        var documentId = Tenant.UserId != null ? $"{pluginId}/{Tenant.UserId}" : pluginId ?? "";
        await _documentDatabase
            .DeleteAsync<TagCombinationListDocument>(DocumentQuery.All.WithIds(new[] { documentId }), cancellationToken);
    }

    public async Task<string?> GetETagAsync(string pluginId, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task(nameof(TagCombinationListDatabase) + ".GetAllAsync");
        var tenant = Tenant.UserId;

        // Only metadata is fetched, so owner, plugin id and ETag are matched and read without
        // deserializing any combinations.
        var metadata = await _documentDatabase.GetMetadataAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
        var document = metadata.SingleOrDefault(a =>
            a.Owner == @tenant?.ToString() &&
            TagCombinationListDocument.GetPluginIdFromComputedIndex(a.Index) == pluginId);

        // Null when this user has no list for the plugin; otherwise the ETag decoded from the
        // computed index.
        return document == null ? null : TagCombinationListDocument.GetETagComputedIndex(document.Index);
    }

    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        var tenant = Tenant.UserId;
        if (tenant == null)
        {
            throw new InvalidOperationException("Tenant should never be null when deleting all leave types of deleted user");
        }

        var tenantTagCombinationLists = await _documentDatabase
            .GetAsync<TagCombinationListDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
        // Only this user's plugin ids are taken; each DeleteAsync then takes the lock and reloads,
        // so a list removed meanwhile is skipped.
        var deletedPluginIds = tenantTagCombinationLists
            .Where(a => a.OwnerId == tenant)
            .Select(a => a.PluginId);

        foreach (var pluginId in deletedPluginIds)
        {
            await DeleteAsync(pluginId, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Configure()
    {
        // The id and index formats set here must match what DeleteAsync rebuilds and GetETagAsync
        // parses. Timestamps advance by parsing the current one as a RandomSequence and formatting
        // its next value.
        _documentDatabase.Configure<TagCombinationListDocument>(DocumentConfiguration.Create<TagCombinationListDocument>()
            .SetDocumentType("ConnectionTagCombinationList")
            .SetComputedId(a =>
            {
                // A list with an owner gets the id "pluginId/ownerId"; without one the plugin id
                // alone, or an empty string, is the id.
                if (a.OwnerId != null)
                {
                    return $"{a.PluginId}/{a.OwnerId}";
                }

                return a.PluginId ?? "";
            })
            .SetComputedIndex(a => TagCombinationListDocument.GetComputedIndex(a.PluginId, a.TagCombinations?.ETag ?? ""))
            .SetComputedOwner(a => a.OwnerId?.ToString())
            .SetComputedTimestamp(
                a => a.Timestamp,
                a => RandomSequence.Parse(a).Next().Format()
            )
            .SetUpdatedUtcTime(e => e.UpdatedUtcTime, preserveExistingValue: false)
            .DoNotSerialize(e => e.Timestamp)
            .DoNotSerialize(o => o.OwnerId)
            .DoNotSerialize(d => d.PluginId)
            .DoNotSerialize(d => d.ETag)
            .SetUpdateDocumentMetadata(
                (a, metadata) =>
                {
                    // Timestamp, OwnerId, PluginId and ETag are kept out of the stored body, so
                    // they are refilled here from metadata; the owner string is parsed back to an
                    // int, and a null owner gives a null OwnerId.
                    a.OwnerId = metadata.Owner != null
                        ? Convert.ToInt32(metadata.Owner)
                        : default(int?);
                    // Both values are decoded from the computed index, which holds the plugin id
                    // and the combinations' ETag, empty when there are none.
                    a.ETag = TagCombinationListDocument.GetETagComputedIndex(metadata.Index);
                    a.PluginId = TagCombinationListDocument.GetPluginIdFromComputedIndex(metadata.Index);
                    a.Timestamp = metadata.Timestamp;
                    return a;
                }));
    }
}
