/*
 * Builds tag combinations from GitHub issues fetched through DataProvider and stores them in the
 * tag combination store. A full refresh rebuilds the list sorted by issue id and skips saving when
 * its hash-based ETag equals the stored one. The last-hour refresh merges recently updated issues
 * into the stored list by issue id. With multitenancy enabled, the full refresh runs once per user
 * inside that user's context scope, and only for users with a configured GitHub access token. Both
 * scheduled refresh entry points go through one shared SingleInstanceTask, and the save helper
 * invalidates the cache before writing.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.ManicTime.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using CyveTor.Server.Plugins.GitHub.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

public class GitHubTagCombinationsUpdater
{
    private readonly DataProvider _dataProvider;
    private readonly GlobalAppSettings _appSettings;
    private readonly IEncryption _encryption;
    private readonly ITagCombinationStore _tagCombinationStore;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly IUserAccessor _userAccessor;
    private readonly UserContextFactory _userContextFactory;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<GitHubTagCombinationsUpdater> _logger;
    /// <summary>
    /// One instance per updater, used by both UpdateGitHubTasksAsync and
    /// UpdateGitHubTasksForLastHourAsync, so full and last-hour refreshes are coordinated through
    /// the same task.
    /// </summary>
    private readonly SingleInstanceTask _updaterSingleInstanceTask;

    public GitHubTagCombinationsUpdater(
        DataProvider dataProvider,
        GlobalAppSettings appSettings,
        IEncryption encryption,
        ITagCombinationStore tagCombinationStore,
        TagCombinationsCache tagCombinationsCache,
        IUserAccessor userAccessor,
        UserContextFactory userContextFactory,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        IUserDatabase userDatabase,
        ILogger<GitHubTagCombinationsUpdater> logger)
    {
        _dataProvider = dataProvider;
        _appSettings = appSettings;
        _encryption = encryption;
        _tagCombinationStore = tagCombinationStore;
        _tagCombinationsCache = tagCombinationsCache;
        _userAccessor = userAccessor;
        _userContextFactory = userContextFactory;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _userDatabase = userDatabase;
        _logger = logger;
        _updaterSingleInstanceTask = new SingleInstanceTask();
    }

    /// <summary>
    /// Returns the bool from ExecuteIfNotRunningAsync, called with false as its second argument;
    /// the last-hour variant passes true and discards the result.
    /// </summary>
    public async Task<bool> UpdateGitHubTasksAsync(CancellationToken cancellationToken = default)
    {
        return await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() =>
            DoUpdateGitHubTasksAsync(cancellationToken), false);
    }

    /// <summary>
    /// Passes a null old ETag, and a non-null string never equals null, so a result is always
    /// returned and saved. This path skips the single-instance task and the cache invalidation done
    /// in SaveTagCombinationsAsync.
    /// </summary>
    public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
    {
        var storedTagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);
        // only save tag combinations if there any changes.
        if (storedTagCombinations != null)
            await _tagCombinationStore.SaveAsync(storedTagCombinations, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes issues from GitHub that were updated in the last hour.
    /// </summary>
    /// <param name="cancellationToken"></param>
    public async Task UpdateGitHubTasksForLastHourAsync(CancellationToken cancellationToken = default)
    {
        await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() =>
            DoUpdateGitHubTasksForLastHourAsync(cancellationToken), true);
    }

    /// <summary>
    /// Every stored CustomData must deserialize to GithubTagCombinationCustomData, and each Id must
    /// be unique, because ToDictionary throws ArgumentException on a duplicate key.
    /// </summary>
    private async Task DoUpdateGitHubTasksForLastHourAsync(CancellationToken cancellationToken = default)
    {
        // Find previously stored issues
        var previousTagCombinations =
            await _tagCombinationStore.GetAsync(CancellationToken.None).ConfigureAwait(false);
        // Index previous issues by id
        var tagCombinationsByIssueId = previousTagCombinations != null
            ? previousTagCombinations.TagCombinations
                .ToDictionary(x => JsonSerializer.Deserialize<GithubTagCombinationCustomData>(x.CustomData!)!.Id)
            : new Dictionary<int, StoredTagCombination>();
        // Get new issues
        var anyNewData = false;
        await foreach (var issue in GetNewIssuesAsync(_dataProvider.GetIssueForSelectedRepositoriesForAllForLastHourAsync, default))
        {
            // The indexer replaces an existing entry or adds a new one. Example: stored ids 3 and
            // 7, with issues 7 and 9 updated in the last hour, give 3 unchanged, 7 rebuilt and 9
            // added.
            tagCombinationsByIssueId[issue.Id] = new(CreateTagListFromIssue(issue).ToList(),
                null, new GithubTagCombinationCustomData(issue.Id,
                        issue.Assignees.Select(x => x.Id).ToArray())
                    .ToJson());
            anyNewData = true;
        }

        // When no issue came back, nothing is saved and the stored ETag stays as it was.
        if (anyNewData)
        {
            // Ordering by issue id matches the order used in GetNewTagCombinationsAsync, so equal
            // content hashes to the same ETag on either path.
            var newTagCombinations = tagCombinationsByIssueId
                .OrderBy(c => c.Key)
                .Select(x => x.Value)
                .ToArray();

            var newTagCombinationsETag = CreateETag(newTagCombinations);
            var newStoredTagCombinations = new StoredTagCombinations(newTagCombinations, null, newTagCombinationsETag);

            await SaveTagCombinationsAsync(newStoredTagCombinations, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DoUpdateGitHubTasksAsync(CancellationToken cancellationToken)
    {
        // The finally block makes sure the end message is logged even when an exception
        // propagates.
        try
        {
            _logger.LogInformation("Updating GitHub issues started.");

            // If server manages multiple tenants, then update tag combinations for each of them.
            if (_multitenancySettings.Enabled)
            {
                var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                // ToDictionary throws if two users share a UserId.
                var usersDictionary = allUsers.ToDictionary(x => x.UserId);

                foreach (var user in usersDictionary)
                {
                    var ctx = await _userContextFactory.CreateAsync(user.Value, cancellationToken)
                        .ConfigureAwait(false);
                    // UpdateTagCombinations runs while this scope is active. In multitenant mode,
                    // SaveTagCombinationsAsync reads _userAccessor.User.UserId to choose which
                    // cache entry to invalidate.
                    using (var _ = _userContextScopeFactory.Create(ctx))
                    {
                        // Only update tag combinations if there is a token setup.
                        if (_appSettings.GetSnapshot(SettingsScopesFactory.Create(user.Key))
                                .GetGitHubAdminUser(_encryption)?.AccessToken != null)
                        {
                            // The token check reads settings scoped to user.Key, so a tenant with
                            // no GitHub admin token is skipped.
                            await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
            // Otherwise update single tenant tag combinations.
            else
            {
                // Unscoped snapshot, used only when multitenancy is off.
                var gitHubAdminUser = _appSettings.GetSnapshot().GetGitHubAdminUser(_encryption);

                // Only update tag combinations if there is a token setup.
                if (gitHubAdminUser?.AccessToken != null)
                {
                    await UpdateTagCombinations(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _logger.LogInformation("Updating GitHub issues ended.");
        }
    }

    /// <summary>
    /// Compares against the stored ETag so that an unchanged issue set leaves the store untouched.
    /// </summary>
    private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
    {
        // Get previously saved tag combinations ETag
        var oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken).ConfigureAwait(false);
        // Get newly update tag combinations
        var storedTagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken).ConfigureAwait(false);
        // only save tag combinations if there any changes.
        if (storedTagCombinations == null)
            return;

        await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations,
        CancellationToken cancellationToken)
    {
        // Passes the current user's id when multitenancy is enabled and null otherwise.
        _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);

        await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
    }

    private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag,
        CancellationToken cancellationToken = default)
    {
        // Sorting by Id makes the array order, and so its serialized form and ETag, independent of
        // the order in which issues arrive.
        var tagCombinations = await GetNewIssuesAsync(_dataProvider.GetIssueForSelectedRepositoriesForAllAsync, cancellationToken)
            .OrderBy(x => x.Id)
            .ToArrayAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var storedTagCombinations =
            tagCombinations.Select(x => new StoredTagCombination(CreateTagListFromIssue(x).ToList(),
                    null, new GithubTagCombinationCustomData(x.Id,
                            x.Assignees.Select(i => i.Id).ToArray())
                        .ToJson()))
                .ToArray();

        var newETag = CreateETag(storedTagCombinations);
        // Don't save new tag combinations if there will be no newer data.
        if (newETag.Equals(oldETag))
        {
            return null;
        }

        return new StoredTagCombinations(storedTagCombinations, null, newETag);
    }

    private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
    {
        // Hashes the JSON of the whole sequence and wraps the Base64 result in double quotes. For
        // example, a hash "abc=" becomes "\"abc=\"". Any change in the order or content of the
        // elements changes the serialized input.
        return $"\"{HashHelper.GetHashAsBase64String(tagCombinations.ToJson())}\"";
    }

    /// <summary>
    /// The EnumeratorCancellation attribute lets a token supplied through WithCancellation reach
    /// getIssues. Each issue is yielded as it arrives, with no buffering.
    /// </summary>
    private async IAsyncEnumerable<Issue> GetNewIssuesAsync(Func<CancellationToken, IAsyncEnumerable<Issue>> getIssues, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var issue in getIssues(cancellationToken).ConfigureAwait(false))
        {
            yield return issue;
        }
    }

    /// <summary>
    /// Yields tags in a fixed order: configured starting tags, then the repository name if it is
    /// non-empty, then the title. Example: title "Fix a, b" and number 42 give "Fix a  b #42".
    /// </summary>
    private IEnumerable<string> CreateTagListFromIssue(Issue issue)
    {
        // Reads the unscoped snapshot, so starting tags come from global settings even during a
        // per-tenant refresh.
        var gitHubSettings = _appSettings.GetSnapshot().GetGitHubSettings();
        // If the settings are null, the null-conditional makes the whole condition null, and ??
        // turns that into false. Starting tags are therefore yielded only when the settings exist
        // and the list has entries.
        if (!gitHubSettings?.StartingTags.IsNullOrEmpty() ?? false)
        {
            foreach (var startingTag in gitHubSettings!.StartingTags!)
                yield return startingTag;
        }

        if (!string.IsNullOrEmpty(issue.Repository.Name))
        {
            yield return issue.Repository.Name;
        }

        yield return issue.Title.Replace(',', ' ') + $" #{issue.Number}";
    }
}
