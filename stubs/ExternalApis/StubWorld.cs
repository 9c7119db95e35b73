// Stand-in data of GitHub and Atlassian (see Program.cs): accounts, OAuth apps, repositories and issues, Jira sites;
// and what the stand-ins hand out (sign-in codes, tokens).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Stubs;

public class StubWorld
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _file;
    private DateTime _fileTime;
    private StubData _data;

    public StubWorld(string file)
    {
        _file = file;
    }

    public StubWorld(StubData data)
    {
        _data = data;
    }

    /// <summary>The data; from the file as it is now.</summary>
    public StubData Data
    {
        get
        {
            lock (this)
            {
                if (_file != null && File.GetLastWriteTimeUtc(_file) != _fileTime)
                {
                    _fileTime = File.GetLastWriteTimeUtc(_file);
                    _data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(_file), JsonOptions);
                }
                return _data;
            }
        }
    }

    /// <summary>Sign-in codes and tokens handed out: code or token, to what it stands for.</summary>
    public ConcurrentDictionary<string, Grant> Grants { get; } = new();

    public string Hand(Grant grant)
    {
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        Grants[key] = grant;
        return key;
    }
}

/// <summary>A code, access token or refresh token: of which kind, for which app and account, until when.</summary>
public record Grant(string Kind, string ClientId, string Account, string RedirectUri, DateTime Expires);

public class StubData
{
    public GitHubData GitHub { get; set; } = new();

    public AtlassianData Atlassian { get; set; } = new();
}

public class OAuthApp
{
    public string ClientId { get; set; }

    public string ClientSecret { get; set; }
}

public class GitHubData
{
    public List<OAuthApp> Apps { get; set; } = new();

    public List<GitHubAccount> Users { get; set; } = new();

    public List<GitHubRepository> Repositories { get; set; } = new();

    public List<GitHubIssue> Issues { get; set; } = new();
}

public record GitHubAccount(int Id, string Login);

public record GitHubRepository(int Id, string Owner, string Name, string[] Collaborators);

public record GitHubIssue(int Id, int RepositoryId, int Number, string Title, string State, string[] Assignees, DateTime UpdatedAt, DateTime? ClosedAt);

public class AtlassianData
{
    public List<OAuthApp> Apps { get; set; } = new();

    public List<JiraAccount> Users { get; set; } = new();

    public List<JiraSite> Sites { get; set; } = new();
}

public record JiraAccount(string AccountId, string Email, string DisplayName);

public record JiraSite(string Id, string Name, string Url);
