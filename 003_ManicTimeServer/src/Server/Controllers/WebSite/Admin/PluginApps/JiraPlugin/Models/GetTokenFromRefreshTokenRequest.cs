/*
 * The body of an OAuth 2.0 refresh-token request. Unlike the code request, it carries no redirect
 * URI.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>Atlassian's token request for a new access token.</summary>
public class GetTokenFromRefreshTokenRequest
{
    public GetTokenFromRefreshTokenRequest(string refreshToken, JiraApp app)
    {
        Refresh_token = refreshToken;
        Client_id = app.ClientId;
        Client_secret = app.ClientSecret;
    }

    public string Grant_type => "refresh_token";

    public string Client_id { get; }

    public string Client_secret { get; }

    public string Refresh_token { get; }
}
