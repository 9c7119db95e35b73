/*
 * Reads and writes the Jira plugin's entries in the global app settings. jira.credentials holds
 * the stored tokens, and jira.app holds the OAuth app's settings. Missing auth and API addresses
 * default to Atlassian's public hosts.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;

public static class JiraSettingsExtensions
{
    /// <summary>
    /// Null when the credentials have never been stored.
    /// </summary>
    public static JiraCredentials? GetJiraCredentials(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JiraCredentials>("jira.credentials");

    public static void SetJiraCredentials(this IGlobalAppSettingsUpdater updater, JiraCredentials credentials) => updater.Update("jira.credentials", credentials);

    /// <summary>jira.app, with Atlassian's own addresses unless it names others.</summary>
    public static JiraApp GetJiraApp(this IGlobalAppSettingsSnapshot snapshot)
    {
        // A missing jira.app becomes an all-null app. Only its two addresses get defaults below,
        // so the client id, secret and redirect stay null.
        var app = snapshot.Get<JiraApp>("jira.app") ?? new JiraApp(null, null, null, null, null);
        return app with { AuthUrl = app.AuthUrl ?? "https://auth.atlassian.com/", ApiUrl = app.ApiUrl ?? "https://api.atlassian.com" };
    }
}
