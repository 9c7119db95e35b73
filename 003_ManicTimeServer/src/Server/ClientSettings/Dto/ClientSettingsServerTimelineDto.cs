namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsServerTimelineDto
{
    /// <summary>The home a timeline has when none is named: the client's own database.</summary>
    public const string DefaultHome = "local";

    public string SchemaName { get; set; }

    /// <summary>"server" when the server keeps the timeline; null for the default home.</summary>
    public string Home { get; set; }
}
