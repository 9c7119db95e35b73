using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The addresses mails link to, on the server's address (web.serverUrl).</summary>
public class MailUrlBuilder
{
    private readonly GlobalAppSettings _appSettings;

    public MailUrlBuilder(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    /// <summary>
    /// Trailing slashes are trimmed so the paths added after it never start with a double slash.
    /// For example, a configured URL ending in "/" yields the same base as one without it.
    /// </summary>
    public string GetServerUrlAsync() => _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');

    /// <summary>The web UI's page that sets a password with the secret of an activation or reset (ui-api/account/setPassword).</summary>
    public string GetSetPasswordUrl(string secret) => $"{GetServerUrlAsync()}/public/set-password?secret={Uri.EscapeDataString(secret)}";
}
