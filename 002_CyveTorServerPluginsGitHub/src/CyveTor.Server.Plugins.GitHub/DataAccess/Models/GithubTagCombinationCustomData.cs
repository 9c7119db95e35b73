using System.Text.Json;

namespace CyveTor.Server.Plugins.GitHub.DataAccess.Models;

/// <summary>What a tag combination keeps of its issue: the id and its assignees' ids.</summary>
public record GithubTagCombinationCustomData(int Id, int[] AssigneeIds)
{
    public string ToJson() => JsonSerializer.Serialize(this);
}
