/*
 * Obtains Jira OAuth credentials and keeps them in the global app settings. A token request is
 * built from an authorization code or a refresh token plus the configured Jira app, and is posted
 * to oauth/token under the app's AuthUrl. The returned access token is then sent as a bearer token
 * to ApiUrl to read the cloud id and the account id, and the result is committed as
 * JiraCredentials. EnsureAuthenticatedAsync re-runs the refresh path when the stored expiry is
 * near. Any non-success HTTP status becomes a JiraApiException, and both public entry points log
 * it and rethrow.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;

public class JiraAuthentication
{
    private readonly HttpRequestSenderCache _httpRequestSenderCache;
    private readonly GlobalAppSettings _globalAppSettings;

    public JiraAuthentication(
        HttpRequestSenderCache httpRequestSenderCache,
        GlobalAppSettings globalAppSettings)
    {
        _httpRequestSenderCache = httpRequestSenderCache;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Exchanges a one-time authorization code for tokens. The credentials are committed before the
    /// method returns, and the result only tells whether the token response held an access token.
    /// </summary>
    public async Task<bool> GetCredentialsFromCodeAsync(string code)
    {
        try
        {
            HttpContent content = new StringContent(new GetTokenFromCodeRequest(code, _globalAppSettings.GetSnapshot().GetJiraApp()).ToJson(), Encoding.UTF8, "application/json");
            string response = await SendAsync(HttpMethod.Post, "oauth/token", content).ConfigureAwait(false);
            JiraCredentialsDto credentialsDto = JsonConvert.DeserializeObject<JiraCredentialsDto>(response, JsonSettings.Default);

            // Expiry is always one hour from now. EnsureAuthenticatedAsync compares against this
            // value, so a call made more than 55 minutes later triggers a refresh.
            DateTime expiresAt = DateTime.UtcNow.AddHours(1);
            string cloudId = await GetCloudIdAsync(credentialsDto.Access_token);
            string username = await GetUserEmailAsync(credentialsDto.Access_token, cloudId).ConfigureAwait(false);
            using IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            JiraCredentials credentials = JiraCredentials.CreateFromDto(credentialsDto, cloudId, expiresAt, username);
            updater.SetJiraCredentials(credentials);
            await updater.CommitAsync().ConfigureAwait(false);
            return credentialsDto.Access_token != null;
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            // Rethrowing with a bare throw keeps the original stack trace after the error is
            // logged.
            throw;
        }
    }

    /// <summary>
    /// Follows the same flow as the code exchange, but the token request carries a refresh token.
    /// </summary>
    public async Task<bool> GetCredentialsFromRefreshTokenAsync(string refreshToken)
    {
        try
        {
            HttpContent content = new StringContent(new GetTokenFromRefreshTokenRequest(refreshToken, _globalAppSettings.GetSnapshot().GetJiraApp()).ToJson(), Encoding.UTF8, "application/json");
            string response = await SendAsync(HttpMethod.Post, "oauth/token", content).ConfigureAwait(false);
            JiraCredentialsDto credentialsDto = JsonConvert.DeserializeObject<JiraCredentialsDto>(response, JsonSettings.Default);

            string cloudId = await GetCloudIdAsync(credentialsDto.Access_token);
            string username = await GetUserEmailAsync(credentialsDto.Access_token, cloudId).ConfigureAwait(false);
            DateTime expiresAt = DateTime.UtcNow.AddHours(1);
            using IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false);
            updater.SetJiraCredentials(JiraCredentials.CreateFromDto(credentialsDto, cloudId, expiresAt, username));
            await updater.CommitAsync().ConfigureAwait(false);
            return credentialsDto.Access_token != null;
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            throw;
        }
    }

    public async Task EnsureAuthenticatedAsync()
    {
        JiraCredentials? credentials = _globalAppSettings.GetSnapshot().GetJiraCredentials();
        TimeSpan expirationTimeTreshhold = TimeSpan.FromMinutes(5);
        // This is a lifted comparison: with no stored credentials the left side is null and the
        // test is false, so nothing is refreshed. Example: an expiry of 12:03 checked at 12:00
        // gives 12:03 < 12:05, so a refresh runs.
        if ((credentials?.ExpiresAt) < DateTime.UtcNow.Add(expirationTimeTreshhold))
        {
            // The boolean result is discarded; failures surface as the rethrown exception.
            await GetCredentialsFromRefreshTokenAsync(credentials!.RefreshToken).ConfigureAwait(false);
        }
    }

    private async Task<string> GetCloudIdAsync(string accessToken)
    {
        string response = await SendRequestForIdAsync(accessToken, "/oauth/token/accessible-resources");
        // Only the id of the first accessible resource is used; an empty array makes the indexing
        // throw.
        return JsonConvert.DeserializeObject<JObject[]>(response, JsonSettings.Default)[0]["id"]!.ToString();
    }

    private async Task<string> GetUserEmailAsync(string accessToken, string cloudId)
    {
        // Reads the caller's own Jira user and returns its AccountId, which both callers store as
        // the username.
        string response = await SendRequestForIdAsync(accessToken, "/ex/jira/" + cloudId + "/rest/api/2/myself");
        JiraAuthor author = JsonConvert.DeserializeObject<JiraAuthor>(response, JsonSettings.Default);
        return author.AccountId;
    }

    /// <summary>
    /// Unlike SendAsync, this targets ApiUrl, always uses GET and attaches the bearer token.
    /// </summary>
    private async Task<string> SendRequestForIdAsync(string accessToken, string url)
    {
        HttpRequestMessage requestMessage = new(HttpMethod.Get, _globalAppSettings.GetSnapshot().GetJiraApp().ApiUrl + url);
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        HttpResponseMessage response;
        // The sender is disposed right after sending; the response content is read afterwards.
        using (IHttpRequestSender sender = _httpRequestSenderCache.Get(null))
        {
            response = await sender.SendAsync(requestMessage).ConfigureAwait(false);
        }

        string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new JiraApiException(response.StatusCode, responseContent);
        }

        return responseContent;
    }

    private async Task<string> SendAsync(HttpMethod method, string url, HttpContent? content = null)
    {
        HttpRequestMessage requestMessage = new(method, _globalAppSettings.GetSnapshot().GetJiraApp().AuthUrl + url);
        if (content != null)
        {
            requestMessage.Content = content;
        }

        HttpResponseMessage response;
        using (IHttpRequestSender sender = _httpRequestSenderCache.Get(null))
        {
            response = await sender.SendAsync(requestMessage).ConfigureAwait(false);
        }

        string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new JiraApiException(response.StatusCode, responseContent);
        }

        return responseContent;
    }
}
