namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>Which issues become tag combinations: of these repositories (all when none), closed ones too, only assigned ones.</summary>
public record GitHubSettings(int[] RepositoryIds, bool? ShowClosed, int? ClosedWithinDays, bool? AssignedOnly, string[] StartingTags);
