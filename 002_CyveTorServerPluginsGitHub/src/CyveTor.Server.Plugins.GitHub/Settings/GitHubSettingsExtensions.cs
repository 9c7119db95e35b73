/*
 * Reads and writes the plug-in's values in the global app settings under keys starting with
 * gitHub. It also gives GitHub's web and API addresses, which fall back to the public ones when
 * unset. The Set methods encrypt the OAuth client secret and the admin token, and the Get methods
 * decrypt them, so callers handle only plain values. The user account and the issue settings are
 * stored as they are.
 */
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

namespace CyveTor.Server.Plugins.GitHub.Settings;

/// <summary>
/// The plug-in's settings under gitHub: the OAuth app (its secret encrypted), the admin account (its token encrypted),
/// the account of a user, the chosen issues; and GitHub's addresses (gitHub.url, gitHub.apiUrl).
/// </summary>
public static class GitHubSettingsExtensions
{
    public static string GitHubUrl(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("gitHub.url") ?? "https://github.com";

    public static string GitHubApiUrl(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("gitHub.apiUrl") ?? "https://api.github.com";

    /// <summary>
    /// Returns null when nothing is stored, and otherwise a copy with the secret decrypted.
    /// </summary>
    public static Configuration GetGitHubConfiguration(this IGlobalAppSettingsSnapshot snapshot, IEncryption encryption) =>
        snapshot.Get<Configuration>("gitHub.configuration") is { } configuration ? configuration with { ClientSecret = encryption.DecryptOrNull(configuration.ClientSecret) } : null;

    /// <summary>
    /// A null secret stays null instead of being encrypted.
    /// </summary>
    public static void SetGitHubConfiguration(this IGlobalAppSettingsUpdater updater, Configuration configuration, IEncryption encryption) =>
        updater.Update("gitHub.configuration", configuration with { ClientSecret = configuration.ClientSecret == null ? null : encryption.Encrypt(configuration.ClientSecret) });

    public static AdminUser GetGitHubAdminUser(this IGlobalAppSettingsSnapshot snapshot, IEncryption encryption) =>
        snapshot.Get<AdminUser>("gitHub.adminUser") is { } adminUser ? adminUser with { AccessToken = encryption.DecryptOrNull(adminUser.AccessToken) } : null;

    /// <summary>
    /// The token is stored encrypted, and GetGitHubAdminUser decrypts it on read.
    /// </summary>
    public static void SetGitHubAdminUser(this IGlobalAppSettingsUpdater updater, AdminUser adminUser, IEncryption encryption) =>
        updater.Update("gitHub.adminUser", adminUser with { AccessToken = encryption.Encrypt(adminUser.AccessToken) });

    public static GitHubUser GetGitHubUser(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<GitHubUser>("gitHub.user");

    public static void SetGitHubUser(this IGlobalAppSettingsUpdater updater, GitHubUser user) => updater.Update("gitHub.user", user);

    public static GitHubSettings GetGitHubSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<GitHubSettings>("gitHub.settings");

    public static void SetGitHubSettings(this IGlobalAppSettingsUpdater updater, GitHubSettings settings) => updater.Update("gitHub.settings", settings);

    /// <summary>Deletes what the plug-in stored in the updater's scope.</summary>
    public static void DeleteGitHub(this IGlobalAppSettingsUpdater updater) => updater.Delete("gitHub");
}
