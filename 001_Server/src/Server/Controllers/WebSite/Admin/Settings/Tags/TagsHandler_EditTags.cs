/*
 * Holds the tag combination list source type together with an optional file location, manual tags
 * and a list URL.
 */
using Oblatix.ManicTime.Server.TagCombinationLists;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Tags;

public class TagsHandler_EditTags
{
    public TagCombinationListSourceType SourceType { get; set; }

    public string? FileLocation { get; set; }

    public string[]? ManualTags { get; set; }

    public string? TagCombinationListUrl { get; set; }
}
