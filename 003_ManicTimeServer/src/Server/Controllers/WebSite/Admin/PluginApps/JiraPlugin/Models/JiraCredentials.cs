namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>The Jira connection kept in settings: tokens, the Jira site (cloud id) and the signed-in account.</summary>
public record JiraCredentials(string AccessToken, string RefreshToken, string CloudId, DateTime ExpiresAt, string Username)
{
    public static JiraCredentials CreateFromDto(JiraCredentialsDto dto, string cloudId, DateTime expiresAt, string username) =>
        new(dto.Access_token, dto.Refresh_token, cloudId, expiresAt, username);
}
