/*
 * The body of an OAuth 2.0 authorization-code token request. The client id, secret and redirect
 * URI are copied from the configured JiraApp.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>Atlassian's token request for the code of a sign-in.</summary>
public class GetTokenFromCodeRequest
{
    public GetTokenFromCodeRequest(string code, JiraApp app)
    {
        Code = code;
        Client_id = app.ClientId;
        Client_secret = app.ClientSecret;
        Redirect_uri = app.RedirectUri;
    }

    /// <summary>
    /// The names follow the OAuth 2.0 request fields grant_type, client_id and so on, apart from
    /// capitalization.
    /// </summary>
    public string Grant_type => "authorization_code";

    public string Client_id { get; }

    public string Client_secret { get; }

    public string Code { get; }

    public string Redirect_uri { get; }
}
