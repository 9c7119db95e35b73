using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

/// <summary>A client-settings profile as the web UI edits it: for which users (none: everyone), and the settings it adds to the global ones.</summary>
public class ClientSettingsProfileModel
{
    public string Id { get; set; }

    public string Name { get; set; }

    public bool Enabled { get; set; }

    public int[] UserIds { get; set; }

    public ClientSettingsDto Settings { get; set; }
}
