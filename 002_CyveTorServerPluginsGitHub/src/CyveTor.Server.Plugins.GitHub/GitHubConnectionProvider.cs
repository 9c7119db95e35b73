/*
 * Builds GitHub's two connection cards from the current settings snapshot. The administrator's
 * card always offers configuring the OAuth app, and once the app is configured it also offers the
 * issue settings and removal. A user's card exists only once the app is configured. A card shows
 * as connected from the stored admin account or the stored user account, and with multitenancy the
 * user's card leads to adminConnect rather than to OAuth sign-in.
 */
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.GitHub;

/// <summary>
/// GitHub's cards: for administrators, configure the OAuth app, then the issues' settings, or remove it all; for a user,
/// once configured, connect the user's own GitHub account (with multitenancy: the tenant's admin account) or disconnect it.
/// </summary>
public class GitHubConnectionProvider : IMyConnectionProvider, IConnectionConfigurationProvider
{
    private const string Name = "GitHub";

    private readonly ConnectionUrls _connectionUrls;
    private readonly IEncryption _encryption;
    private readonly IMultitenancySettings _multitenancySettings;

    public GitHubConnectionProvider(ConnectionUrls connectionUrls, IEncryption encryption, IMultitenancySettings multitenancySettings)
    {
        _connectionUrls = connectionUrls;
        _encryption = encryption;
        _multitenancySettings = multitenancySettings;
    }

    public Connection GetConnectionConfiguration(ConnectionContext context)
    {
        var translation = context.Translation;
        // Built once and used by both branches, so configuring stays possible after the app is
        // set.
        var configure = new ConnectionAction(translation.GetValueOrDefault("gitHub.configure"), _connectionUrls.ConnectionsConfigurationForm("configure"), ConnectionActionType.Get);
        // Without a stored configuration, only configure is offered and the card is not connected.
        if (context.AppSettingsSnapshot.GetGitHubConfiguration(_encryption) == null)
            return new Connection(Name, translation.GetValueOrDefault("gitHub.description"), new[] { configure }, false);

        // This card counts as connected when an admin account is stored.
        return new Connection(Name, translation.GetValueOrDefault("gitHub.description"), new[]
        {
            new ConnectionAction(translation.GetValueOrDefault("gitHub.settings"), _connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get),
            configure,
            new ConnectionAction(translation.GetValueOrDefault("gitHub.remove"), _connectionUrls.ApiAction("remove"), ConnectionActionType.Remove, translation.GetValueOrDefault("gitHub.removeWarning"))
        }, context.AppSettingsSnapshot.GetGitHubAdminUser(_encryption) != null);
    }

    public Connection GetMyConnection(ConnectionContext context)
    {
        var translation = context.Translation;
        // Returning null hides the user's card until the app is configured.
        if (context.AppSettingsSnapshot.GetGitHubConfiguration(_encryption) == null)
            return null;

        var connected = context.AppSettingsSnapshot.GetGitHubUser() != null;
        // With multitenancy there is one adminConnect action, labelled settings or connect.
        // Without it, the user gets the OAuth sign-in only while not connected, and no action once
        // connected.
        var actions = _multitenancySettings.Enabled
            ? new[] { new ConnectionAction(translation.GetValueOrDefault(connected ? "gitHub.settings" : "gitHub.connect"), _connectionUrls.ApiAction("adminConnect"), ConnectionActionType.Get) }
            : connected ? Array.Empty<ConnectionAction>() : new[] { new ConnectionAction(translation.GetValueOrDefault("gitHub.connect"), _connectionUrls.OAuthUri(), ConnectionActionType.Get) };
        // Disconnect is added last, so a connected user without multitenancy sees only that
        // action.
        if (connected)
            actions = actions.Append(new ConnectionAction(translation.GetValueOrDefault("gitHub.disconnect"), _connectionUrls.ApiAction("disconnect"), ConnectionActionType.Remove)).ToArray();
        return new Connection(Name, translation.GetValueOrDefault("gitHub.myConnectionDescription"), actions, connected);
    }
}
