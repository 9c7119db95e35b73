namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A user's server tag timeline's tag combinations and tags, with how much they were used.</summary>
public record TagEditorModel(TagEditorTagCombinationsModel[] TagCombinations, TagEditorTagsModel[] Tags);
