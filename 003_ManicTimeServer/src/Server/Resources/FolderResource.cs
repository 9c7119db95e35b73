namespace Oblatix.ManicTime.Server.Resources;

/// <summary>An API v2 folder of groups; its id is the device's own.</summary>
public class FolderResource
{
    public string FolderId { get; set; }

    public string DisplayName { get; set; }

    public string Color { get; set; }

    public string DisplayKey { get; set; }
}
