/*
 * Reads GitHub's REST API with a bearer token: the signed-in account by a given token, and the
 * repositories and their issues through the stored admin account's token. GetIssuesAsync pages
 * through the repositories, skips those not chosen in the settings, and pages through each one's
 * issues. GetPagesAsync calls GetAsync once per page until it gets a short page. Each call takes a
 * new settings snapshot, and results stream as async enumerables, so requests go out only as the
 * caller enumerates.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CyveTor.Server.Plugins.GitHub.DataAccess.Models;
using CyveTor.Server.Plugins.GitHub.Settings;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;

namespace CyveTor.Server.Plugins.GitHub.DataAccess;

/// <summary>
/// GitHub's REST API (gitHub.apiUrl): the signed-in account, and with the admin account's token its repositories and the
/// issues of the chosen ones: open ones, and closed ones of the last days when the settings show those.
/// </summary>
public class DataProvider
{
    /// <summary>
    /// GitHub's per_page value; a page with fewer items than this is taken as the last one.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Maps snake_case JSON names to the models' properties, for example full_name to FullName and
    /// closed_at to ClosedAt.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly GlobalAppSettings _appSettings;
    private readonly IEncryption _encryption;
    private readonly HttpRequestSenderCache _httpRequestSenderCache;

    public DataProvider(GlobalAppSettings appSettings, IEncryption encryption, HttpRequestSenderCache httpRequestSenderCache)
    {
        _appSettings = appSettings;
        _encryption = encryption;
        _httpRequestSenderCache = httpRequestSenderCache;
    }

    public Task<GitHubUser> GeUserDataAsync(string accessToken, CancellationToken cancellationToken) =>
        GetAsync<GitHubUser>("user", accessToken, cancellationToken);

    /// <summary>
    /// When no admin token is stored, GetAsync throws InvalidOperationException as soon as
    /// enumeration starts.
    /// </summary>
    public IAsyncEnumerable<Repository> GetRepositoriesAsync(CancellationToken cancellationToken) =>
        GetPagesAsync<Repository>("user/repos?sort=full_name", _appSettings.GetSnapshot().GetGitHubAdminUser(_encryption)?.AccessToken, cancellationToken);

    public IAsyncEnumerable<Issue> GetIssueForSelectedRepositoriesForAllAsync(CancellationToken cancellationToken) =>
        GetIssuesAsync(null, cancellationToken);

    /// <summary>
    /// Passes since as one hour back in UTC, so GitHub returns only issues updated within the last
    /// hour.
    /// </summary>
    public IAsyncEnumerable<Issue> GetIssueForSelectedRepositoriesForAllForLastHourAsync(CancellationToken cancellationToken) =>
        GetIssuesAsync(Clock.DateTimeUtcNow().AddHours(-1), cancellationToken);

    private async IAsyncEnumerable<Issue> GetIssuesAsync(DateTime? updatedSince, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var snapshot = _appSettings.GetSnapshot();
        var settings = snapshot.GetGitHubSettings();
        var accessToken = snapshot.GetGitHubAdminUser(_encryption)?.AccessToken;
        // Without settings or an admin token this yields nothing instead of throwing.
        if (settings == null || accessToken == null)
            yield break;

        // Closed issues count only when ShowClosed is true, and then reach back ClosedWithinDays
        // days, or 30 days when that is null.
        var closedSince = settings.ShowClosed == true ? Clock.DateTimeUtcNow().AddDays(-(settings.ClosedWithinDays ?? 30)) : (DateTime?)null;
        // state=all is needed once closed issues are shown, and the date limit on them is applied
        // below. A null updatedSince adds no since parameter.
        var query = "state=" + (closedSince == null ? "open" : "all") + (updatedSince == null ? "" : "&since=" + updatedSince.Value.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        await foreach (var repository in GetPagesAsync<Repository>("user/repos?sort=full_name", accessToken, cancellationToken).ConfigureAwait(false))
        {
            // A null or empty RepositoryIds lets every repository through.
            if (settings.RepositoryIds?.Length > 0 && !settings.RepositoryIds.Contains(repository.Id))
                continue;
            await foreach (var issue in GetPagesAsync<Issue>($"repos/{repository.FullName}/issues?{query}", accessToken, cancellationToken).ConfigureAwait(false))
            {
                // When closed issues aren't shown, closedSince is null, the comparison is false,
                // and any closed issue is dropped. Each issue that passes gets its repository and
                // a non-null assignee array.
                if (issue.ClosedAt == null || issue.ClosedAt >= closedSince)
                    yield return issue with { Repository = repository, Assignees = issue.Assignees ?? Array.Empty<GitHubUser>() };
            }
        }
    }

    private async IAsyncEnumerable<T> GetPagesAsync<T>(string path, string accessToken, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (var page = 1; ; page++)
        {
            // Adds paging with '&' when the path already has a query and with '?' otherwise, so
            // "user" becomes "user?per_page=100&page=1".
            var items = await GetAsync<T[]>($"{path}{(path.Contains('?') ? '&' : '?')}per_page={PageSize}&page={page}", accessToken, cancellationToken).ConfigureAwait(false);
            foreach (var item in items)
                yield return item;
            // When the last page holds exactly 100 items, one more request returns an empty page
            // and ends the loop.
            if (items.Length < PageSize)
                yield break;
        }
    }

    private async Task<T> GetAsync<T>(string path, string accessToken, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, _appSettings.GetSnapshot().GitHubApiUrl() + "/" + path);
        // A null token throws before any request is sent.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken ?? throw new InvalidOperationException("GitHub is not connected."));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ManicTimeServer", "1.0"));
        using var sender = _httpRequestSenderCache.Get(null);
        using var response = await sender.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-success status becomes an HttpRequestException that carries the status code,
        // with the response body in its message.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"GitHub answered {(int)response.StatusCode} to {path}: {await response.Content.ReadAsStringAsync(cancellationToken)}", null, response.StatusCode);
        return await JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync(cancellationToken), JsonOptions, cancellationToken).ConfigureAwait(false);
    }
}
