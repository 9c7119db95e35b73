/*
 * Drives the GitHub connection pages of the host server. It builds the configuration and settings
 * forms, stores the OAuth client configuration, the admin access token, per-user GitHub data and
 * the repository and issue filter settings through the app settings store, and deletes them again.
 * Most methods read a settings snapshot and then either return a form or open an updater, change
 * values and commit. The returned ConnectionAction tells the caller what comes next, so the pages
 * chain: save configuration, admin OAuth connect, settings form, save settings. With multitenancy
 * enabled, several writes and targets switch from the global scope and server-wide pages to the
 * updater's default scope and the "my connections" pages.
 */
using System.Runtime.CompilerServices;
using System.Web;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Connections.Forms;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using CyveTor.Server.Plugins.GitHub.Authentication;
using CyveTor.Server.Plugins.GitHub.DataAccess;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>
/// Keeps no mutable state of its own; everything it persists goes through _globalAppSettings, so
/// each call sees whatever the last committed updater wrote.
/// </summary>
public class SettingsService
{
    public static readonly string TimelineSourceName = "CyveTor/GitHub";

    /// <summary>
    /// Ids of the settings form fields built in GetSettingsFormAsync; SettingsCheckboxFormId is
    /// also passed to the closed-within-days input field along with true.
    /// </summary>
    public static readonly string SettingsCheckboxFormId = "showClosed";
    public static readonly string SettingsCheckboxOptionFormId = "closedWithinDays";
    public static readonly string SettingsAssignedFormId = "assigned";
    public static readonly string SettingsRepositoryListFormId = "repositoryList";
    public static readonly string SettingsStartingTagsFormId = "startingTags";

    public static readonly string ConfigurationHelpLink =
        "https://docs.product.example/docs/server/administration/configuration/gitHub";

    /// <summary>
    /// Used twice: as the value shown when no days are stored, and as the value saved when closed
    /// issues are shown but no day count was posted.
    /// </summary>
    private const int DefaultClosedWithinDays = 30;

    private readonly AuthenticationSessionService _authenticationSessionService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ConnectionUrls _connectionUrls;
    /// <summary>
    /// Passed to every read and write of the client configuration and the admin user, so those
    /// settings extensions get the same IEncryption instance on both paths.
    /// </summary>
    private readonly IEncryption _encryption;
    private readonly TranslationCache _translationCache;
    private readonly WebHostConfiguration _configuration;
    private readonly DataProvider _dataProvider;
    private readonly IUserDatabase _userDatabase;
    private readonly GitHubTagCombinationsUpdater _tagCombinationsUpdater;
    private readonly TagCombinationsCache _tagCombinationsCache;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IUserAccessor _userAccessor;
    private readonly ILogger<SettingsService> _logger;

    public SettingsService(
        GlobalAppSettings globalAppSettings,
        AuthenticationSessionService authenticationSessionService,
        IHttpContextAccessor httpContextAccessor,
        ConnectionUrls connectionUrls,
        IEncryption encryption,
        TranslationCache translationCache,
        WebHostConfiguration configuration,
        DataProvider dataProvider,
        IUserDatabase userDatabase,
        TagCombinationsCache tagCombinationsCache,
        IMultitenancySettings multitenancySettings,
        IUserAccessor userAccessor,
        ILogger<SettingsService> logger,
        GitHubTagCombinationsUpdater tagCombinationsUpdater)
    {
        _authenticationSessionService = authenticationSessionService;
        _httpContextAccessor = httpContextAccessor;
        _globalAppSettings = globalAppSettings;
        _connectionUrls = connectionUrls;
        _encryption = encryption;
        _translationCache = translationCache;
        _configuration = configuration;
        _dataProvider = dataProvider;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _tagCombinationsCache = tagCombinationsCache;
        _tagCombinationsUpdater = tagCombinationsUpdater;
        _multitenancySettings = multitenancySettings;
        _userAccessor = userAccessor;
        _logger = logger;
        _multitenancySettings = multitenancySettings;
    }

    /// <summary>
    /// Throws before any translation or settings work, because the redirect URI field below is
    /// built from the current request.
    /// </summary>
    public async Task<ConnectionForm> GetConfigurationFormAsync()
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        // Labels are looked up by key; a missing key simply gives that label's default instead of
        // failing.
        var gitHubTranslation = (await _translationCache.GetTranslationAsync(false).ConfigureAwait(false)).Mapper;

        // Null on first setup, in which case both inputs start empty through the null-conditional
        // accesses.
        var configuration = _globalAppSettings
            .GetSnapshot().GetGitHubConfiguration(_encryption);

        return new ConnectionForm(
            gitHubTranslation.GetValueOrDefault("gitHub.configurationTitle"),
            ConfigurationHelpLink,
            new ConnectionField[]
            {
                new ConnectionInputField(
                    "clientId",
                    ConnectionInputField.TypeString,
                    gitHubTranslation.GetValueOrDefault("gitHub.clientId"),
                    Value: configuration?.ClientId),
                
                new ConnectionInputField(
                    "clientSecret",
                    ConnectionInputField.TypeString,
                    gitHubTranslation.GetValueOrDefault("gitHub.clientSecret"),
                    Value: configuration?.ClientSecret),
                
                new ConnectionLabelsField(
                    "redirectUris",
                    gitHubTranslation.GetValueOrDefault("gitHub.redirectUris"),
                    Value: _httpContextAccessor.HttpContext.Request.GetPossibleUrls(
                        _configuration,
                        _connectionUrls.RedirectUriEndpoint()),
                    Help: gitHubTranslation.GetValueOrDefault("gitHub.redirectUrisHelp"))
            },
            new[]
            {
                new ConnectionAction(
                    gitHubTranslation.GetValueOrDefault("gitHub.testConfiguration"),
                    _connectionUrls.ApiAction("testconnection"),
                    ConnectionActionType.Dark),
                
                new ConnectionAction(
                    gitHubTranslation.GetValueOrDefault("save"),
                    _connectionUrls.ApiAction("configure"),
                    ConnectionActionType.Dark),
                
                new ConnectionAction(
                    gitHubTranslation.GetValueOrDefault("cancel"),
                    ConnectionUrls.ConnectionsConfiguration,
                    ConnectionActionType.Get)
            });
    }

    /// <summary>
    /// Saves the client id and secret, or, when changing them would orphan existing user data,
    /// returns a confirmation step instead of saving.
    /// </summary>
    public async Task<ConnectionAction> SaveConfigurationFormAsync(Configuration configuration)
    {
        var config = _globalAppSettings.GetSnapshot().GetGitHubConfiguration(_encryption);
        // Read before saving on purpose: a null here marks a first-time save, which decides the
        // returned next step below.
        var settings = _globalAppSettings.GetSnapshot().GetGitHubSettings();

        // Only a stored secret plus a changed id or secret triggers the warning. Example: stored
        // id "a", posted id "b" returns the edit action with the warning text and nothing is
        // written; EditConfigurationFormAsync then clears user data and saves.
        if (config?.ClientSecret != null && (!config.ClientSecret.Equals(configuration.ClientSecret) ||
                                             !config.ClientId.Equals(configuration.ClientId)))
        {
            var resultFromCache = await _translationCache.GetTranslationAsync(false).ConfigureAwait(false);
            // The fixed English text is used when the translation has no entry for this key.
            var saveConfigurationWarning = resultFromCache.Mapper.GetValueOrDefault("gitHub.saveConfigurationWarning") ?? "Client Id and/or Client secret changed. All user data will be deleted. Are you sure?";
            
            return new ConnectionAction(
                "from save to edit",
                _connectionUrls.EditConfiguration(),
                ConnectionActionType.Dark,
                saveConfigurationWarning);
        }

        // Always writes to the global scope, through SaveConfigurationSync.
        await SaveConfigurationSync(configuration).ConfigureAwait(false);

        // If no settings, then this is first time save and next step
        // is GitHub admin authentication, otherwise, settings saved and next
        // page is connections list
        return settings == null
            ? new ConnectionAction("from save",
                _connectionUrls.ApiAction("adminConnect"),
                ConnectionActionType.Set)
            : new ConnectionAction("from save",
                ConnectionUrls.ConnectionsConfiguration,
                ConnectionActionType.Get);
    }

    /// <summary>
    /// Checks that the stored admin token still works by fetching that GitHub user; success leads
    /// to the settings form, while a missing token or any exception leads to a new admin OAuth
    /// flow.
    /// </summary>
    public async Task<ConnectionAction> CheckIfAdminConnectionOk(CancellationToken cancellationToken = default)
    {
        try
        {
            var admin = _globalAppSettings.GetSnapshot().GetGitHubAdminUser(_encryption);
            if (admin?.AccessToken != null)
            {
                await _dataProvider.GeUserDataAsync(admin.AccessToken, cancellationToken)
                    .ConfigureAwait(false);

                return new ConnectionAction(
                    "Settings",
                    _multitenancySettings.Enabled ? _connectionUrls.MyConnectionsForm("settings") : _connectionUrls.ConnectionsConfigurationForm("settings"),
                    ConnectionActionType.Get);
            }
        }
        catch (Exception e)
        {
            // Swallowed on purpose so a revoked token or a failed call falls through to
            // re-authentication instead of an error page.
            _logger.LogError(e, "Error checking GitHub admin user");
        }

        return GetOAuthUriAction(true);
    }

    public ConnectionAction GetOAuthUriAction(bool isAdminSession)
    {
        return new ConnectionAction(
            "OAuthUri",
            GetOAuthUri(isAdminSession),
            ConnectionActionType.Get);
    }

    /// <summary>
    /// Starts an authentication session and returns its URI; both the client id and the secret must
    /// be stored, otherwise ArgumentException is thrown.
    /// </summary>
    public string GetOAuthUri(bool isAdminSession)
    {
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext not set");
        }

        var configuration = _globalAppSettings.GetSnapshot().GetGitHubConfiguration(_encryption);
        if (configuration?.ClientId == null || configuration.ClientSecret == null)
        {
            throw new ArgumentException("Configuration for GitHub not set");
        }

        // The stored configuration is copied with a record `with` expression; a stored RedirectUri
        // wins, otherwise the absolute redirect endpoint URL of the current request is used. The
        // admin flag travels inside the session.
        return _authenticationSessionService
            .StartSession(
                new AuthenticationSession(
                    configuration with
                    {
                        RedirectUri = configuration.RedirectUri ?? _httpContextAccessor
                            .HttpContext
                            .Request
                            .GetAbsoluteUrl(_connectionUrls.RedirectUriEndpoint()),
                    },
                    isAdminSession));
    }

    /// <summary>
    /// Fetches the GitHub user first, so an unusable token throws before any updater is opened and
    /// nothing is written.
    /// </summary>
    public async Task SaveAdminAccessTokenAsync(string accessToken)
    {
        var user = await _dataProvider.GeUserDataAsync(accessToken, CancellationToken.None).ConfigureAwait(false);

        // Multitenancy writes go to the updater's default scope; otherwise the admin user is
        // stored in the global scope.
        using var updater = _multitenancySettings.Enabled ? 
            await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false) : 
            await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        
        updater.SetGitHubAdminUser(new AdminUser(user.Username, accessToken), _encryption);
        if (_multitenancySettings.Enabled)
        {
            // In multitenancy mode the admin is also recorded as the GitHub user of that same
            // scope.
            updater.SetGitHubUser(user);    
        }
     
        await updater.CommitAsync();
    }
    
    /// <summary>
    /// Stores the GitHub user behind the token in the updater's default scope, without touching the
    /// admin user.
    /// </summary>
    public async Task GetAndSaveUsersDataAsync(string accessToken)
    {
        var user = await _dataProvider.GeUserDataAsync(accessToken, CancellationToken.None).ConfigureAwait(false);
        using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);

        updater.SetGitHubUser(user);
        await updater.CommitAsync();
    }

    /// <summary>
    /// Order matters: user data tied to the old client id and secret is removed before the new
    /// configuration is saved.
    /// </summary>
    public async Task<ConnectionAction> EditConfigurationFormAsync(Configuration configuration,
        CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await SaveConfigurationSync(configuration).ConfigureAwait(false);

        return new ConnectionAction(
            "edit config",
            ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Get);
    }

    /// <summary>
    /// Clears user data first, then the configuration and tag combinations; the Remove action
    /// carries no URL.
    /// </summary>
    public async Task<ConnectionAction> RemovePluginConfigurationAndAllDataAsync(CancellationToken cancellationToken)
    {
        await RemovePluginUsersDataAsync(cancellationToken).ConfigureAwait(false);
        await RemoveConfigurationAsync().ConfigureAwait(false);

        return new ConnectionAction(
            "remove all",
            null, ConnectionActionType.Remove);
    }

    /// <summary>
    /// Returns object because the result is either the settings form or, without a working admin
    /// token, an OAuth action.
    /// </summary>
    public async Task<object> GetSettingsFormAsync(CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot().GetGitHubSettings();
        var admin = _globalAppSettings.GetSnapshot().GetGitHubAdminUser(_encryption);
        try
        {
            if (admin?.AccessToken != null)
            {
                // Null when nothing was stored, which turns repository filtering off in
                // GetGitHubSettingsAsync.
                var selectedRepositoryIds =
                    settings?.RepositoryIds == null
                        ? null
                        : new HashSet<int>(settings.RepositoryIds);
                // The whole repository list is read before building the form; any failure here or
                // below is caught and leads to the OAuth action.
                var repositories =
                    await GetGitHubSettingsAsync(selectedRepositoryIds, cancellationToken).ToArrayAsync(cancellationToken);
                var gitHubOptions =
                    repositories
                        .Select(setting => new ConnectionOption(setting.FullName, setting.Id))
                        .ToArray();
                // Preselected values come from IsChecked, so with no stored selection the checked
                // state is whatever SettingsRepository.CreateFromRepo sets.
                var selectedRepositories =
                    repositories.Where(x => x.IsChecked).Select(x => (object) x.Id).ToArray();

                var gitHubSettingsTranslation =
                    (await _translationCache.GetTranslationAsync(false).ConfigureAwait(false)).Mapper;

                return new ConnectionForm(gitHubSettingsTranslation.GetValueOrDefault("gitHub.settings"), null, new ConnectionField[]
                {
                    new ConnectionLabelsField(
                        "adminUser",
                        gitHubSettingsTranslation.GetValueOrDefault("gitHub.authenticatedUser"),
                        Value: new [] {admin.Username},
                        Action: new ConnectionAction(
                            gitHubSettingsTranslation.GetValueOrDefault("gitHub.changeUser"),
                            _connectionUrls.ApiAction("adminConnect"),
                            ConnectionActionType.Set),
                        Help: gitHubSettingsTranslation.GetValueOrDefault("gitHub.authenticatedUserHelp")),

                    new ConnectionMultiSelect(
                        SettingsRepositoryListFormId,
                        gitHubSettingsTranslation.GetValueOrDefault("gitHub.availableRepos"),
                        Options: gitHubOptions,
                        Value: selectedRepositories,
                        Help: gitHubSettingsTranslation.GetValueOrDefault("gitHub.reposSettingHelp")),

                    new ConnectionRadio(
                        SettingsCheckboxFormId,
                        gitHubSettingsTranslation.GetValueOrDefault("gitHub.issuesClosedWithinDays"),
                        Options: new []
                        {
                            new ConnectionOption(gitHubSettingsTranslation.GetValueOrDefault("yes"), true),
                            new ConnectionOption(gitHubSettingsTranslation.GetValueOrDefault("no"), false), 
                        },
                        Value: settings?.ShowClosed ?? false),

                    new ConnectionInputField(
                        SettingsCheckboxOptionFormId,
                        ConnectionInputField.TypeNumber,
                        gitHubSettingsTranslation.GetValueOrDefault("gitHub.closedWithinDays"), 
                        SettingsCheckboxFormId,
                        true,
                        settings?.ClosedWithinDays?.ToString() ?? DefaultClosedWithinDays.ToString()),

                    new ConnectionRadio(
                        SettingsAssignedFormId,
                        gitHubSettingsTranslation.GetValueOrDefault("gitHub.showIssues"),
                        Options: new []
                        {
                            new ConnectionOption(gitHubSettingsTranslation.GetValueOrDefault("gitHub.all"), false),
                            new ConnectionOption(gitHubSettingsTranslation.GetValueOrDefault(
                                _multitenancySettings.Enabled ? "gitHub.assignedToMe" : "gitHub.assignedToUser"), true), 
                        },
                        Value: settings?.AssignedOnly ?? true),

                    new ConnectionInputField(
                        SettingsStartingTagsFormId,
                        ConnectionInputField.TypeString,
                        gitHubSettingsTranslation.GetValueOrDefault("gitHub.startingTags"),
                        Value: settings?.StartingTags == null
                            ? null
                            : string.Join(", ", settings.StartingTags))
                }, new []
                {
                    new ConnectionAction(
                        gitHubSettingsTranslation.GetValueOrDefault("save"),
                        _connectionUrls.ApiAction("settings"),
                        ConnectionActionType.Dark),

                    new ConnectionAction(
                        gitHubSettingsTranslation.GetValueOrDefault("cancel"),
                        _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration,
                        ConnectionActionType.Get)
                });
            }
        }
        catch (Exception e)
        {
            // Logs and falls through, so the caller receives the admin OAuth action instead of an
            // exception.
            _logger.LogError(e, "Error checking GitHub admin user");
        }

        return GetOAuthUriAction(true);
    }

    /// <summary>
    /// Stores the posted settings, then rebuilds the tenant's stored tag combinations and returns
    /// to the connections page.
    /// </summary>
    public async Task<ConnectionAction> SaveSettingsFormAsync(SettingsForm form)
    {
        using var updater = _multitenancySettings.Enabled ? 
            await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false) : 
            await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);
        // Days are kept only when ShowClosed is true and are clamped to 1..365. Examples: null
        // gives 30, 500 gives 365, 0 gives 1, and ShowClosed false or null stores null.
        updater.SetGitHubSettings(new GitHubSettings(
            form.RepositoryList,
            form.ShowClosed,
            form.ShowClosed is true ? (form.ClosedWithinDays is null ? DefaultClosedWithinDays : form.ClosedWithinDays is > 365 ? 365 : form.ClosedWithinDays is < 1 ? 1 : form.ClosedWithinDays) : null,
            form.Assigned,
            SplitStringOrNull(form.StartingTags)));

        await updater.CommitAsync().ConfigureAwait(false);
        // Runs only after the commit has completed, so the rebuild starts once the new settings
        // are stored.
        await _tagCombinationsUpdater.InitStoredTagCombinationForTenantAsync().ConfigureAwait(false);
        return new ConnectionAction(
            "save settings",
            _multitenancySettings.Enabled ? ConnectionUrls.MyConnections : ConnectionUrls.ConnectionsConfiguration,
            ConnectionActionType.Get);
    }

    /// <summary>
    /// Trims, splits on commas and drops empty entries. Example: " a, b ,,c " gives ["a", "b",
    /// "c"], while null or "   " gives null instead of an empty array.
    /// </summary>
    private string[]? SplitStringOrNull(string? input)
    {
        return input == null || input.Trim().IsNullOrEmpty()
            ? null
            : input
                .Trim()
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToArray();
    }

    /// <summary>
    /// Deletes the GitHub data of each affected user in that user's own scope: only the current
    /// user with multitenancy, otherwise every user.
    /// </summary>
    private async Task RemovePluginUsersDataAsync(CancellationToken cancellationToken)
    {
        var users = _multitenancySettings.Enabled
            ? await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(_userAccessor.User.UserId), cancellationToken)
            : await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        
        foreach (var user in users)
        {
            // If user is not found, snapshot will be empty and assignee will be null
            // In that case, we don't want not open an updater
            if (_globalAppSettings.GetSnapshot(SettingsScopesFactory.Create(user.UserId)).GetGitHubUser() == null)
            {
                // Users without a stored GitHub user are skipped, so no updater is opened or
                // committed for them.
                continue;
            }

            // One updater per user, each disposed at the end of its loop pass after its commit.
            using var updater = await _globalAppSettings
                .GetUpdaterAsync(SettingsScopesFactory.Create(user.UserId));
            
            updater.DeleteGitHub();
            
            await updater.CommitAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes GitHub data from the updater's default scope; stored tag combinations are deleted
    /// only in multitenancy mode.
    /// </summary>
    public async Task<ConnectionAction> DisconnectUserAsync()
    {
        using var updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);

        updater.DeleteGitHub();
        await updater.CommitAsync().ConfigureAwait(false);

        if (_multitenancySettings.Enabled)
        {
            await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_userAccessor.User.UserId).ConfigureAwait(false);
        }
        
        return new ConnectionAction("disconnected", null, ConnectionActionType.Remove);
    }

    /// <summary>
    /// Always targets the global scope, even with multitenancy, so the client configuration is
    /// shared by all users.
    /// </summary>
    private async Task SaveConfigurationSync(Configuration configuration)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        updater.SetGitHubConfiguration(configuration, _encryption);
        await updater.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes GitHub settings from the current user's scope under multitenancy, otherwise from the
    /// global scope, then deletes tag combinations keyed by that user id or by null.
    /// </summary>
    private async Task RemoveConfigurationAsync()
    {
        using var updater = _multitenancySettings.Enabled ? 
            await _globalAppSettings.GetUpdaterAsync(SettingsScopesFactory.Create(_userAccessor.User.UserId)).ConfigureAwait(false) : 
            await _globalAppSettings.GetUpdaterForGlobalScopeAsync().ConfigureAwait(false);

        updater.DeleteGitHub();
        await updater.CommitAsync().ConfigureAwait(false);
        await _tagCombinationsCache.DeleteFromCacheAndDatabaseAsync(_multitenancySettings.Enabled
            ? _userAccessor.User.UserId
            : null).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams repositories and marks each as selected or not. [EnumeratorCancellation] lets the
    /// token given to ToArrayAsync reach this iterator.
    /// </summary>
    private async IAsyncEnumerable<SettingsRepository> GetGitHubSettingsAsync(HashSet<int>? selectedRepositoryIds,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A null or empty set disables filtering, leaving each repository's IsChecked as created.
        var enableFiltering = !selectedRepositoryIds.IsNullOrEmpty();
        await foreach (var repo in _dataProvider.GetRepositoriesAsync(cancellationToken).ConfigureAwait(false))
        {
            var repoSetting = SettingsRepository.CreateFromRepo(repo);
            // Example: selected {5} with repositories 5 and 7 yields 5 checked and 7 unchecked.
            yield return enableFiltering
                ? repoSetting with {IsChecked = selectedRepositoryIds!.Contains(repoSetting.Id)}
                : repoSetting;
        }
    }
}
