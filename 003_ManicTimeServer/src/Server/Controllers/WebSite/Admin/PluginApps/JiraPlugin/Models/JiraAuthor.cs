namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin.Models;

/// <summary>A Jira account (rest/api/2/myself).</summary>
public class JiraAuthor
{
    public string AccountId { get; set; }
}
