namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>The Atlassian OAuth app the server signs in with (setting jira.app), and Atlassian's addresses.</summary>
public record JiraApp(string ClientId, string ClientSecret, string RedirectUri, string AuthUrl, string ApiUrl);
