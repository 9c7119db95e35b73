using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>A GitHub account: the signed-in one, or an issue's assignee.</summary>
public record GitHubUser(int Id, [property: JsonPropertyName("login")] string Username);
