namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>The GitHub OAuth app the server signs in with; without a redirect URI the server's own callback is used.</summary>
public record Configuration(string ClientId, string ClientSecret, string RedirectUri);
