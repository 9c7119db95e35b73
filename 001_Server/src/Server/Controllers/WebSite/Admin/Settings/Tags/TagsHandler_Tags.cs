/*
 * Holds whether tags are defined, their last update time and optional manual tags.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Tags;

public class TagsHandler_Tags
{
    public bool AreTagsDefined { get; set; }

    public DateTime LastUpdate { get; set; }

    public string[]? ManualTags { get; set; }
}
