/*
 * Atlassian's token response as deserialized; under OAuth 2.0, Expires_in is in seconds.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>Atlassian's answer to a token request.</summary>
public class JiraCredentialsDto
{
    public string Access_token { get; set; }

    public string Refresh_token { get; set; }

    public int Expires_in { get; set; }

    public string Scope { get; set; }
}
