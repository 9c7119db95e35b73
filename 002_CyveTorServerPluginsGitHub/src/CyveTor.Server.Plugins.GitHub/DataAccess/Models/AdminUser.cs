namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>The GitHub account whose token reads the repositories and issues.</summary>
public record AdminUser(string Username, string AccessToken);
