namespace Oblatix.ManicTime.Server.Resources;

/// <summary>An API v2 list of groups (a tag combination).</summary>
public class GroupListResource
{
    public string GroupListId { get; set; }

    public string Color { get; set; }

    public string[] GroupIds { get; set; }
}
