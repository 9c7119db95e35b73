namespace Oblatix.ManicTime.Server.TagCombinationLists;

/// <summary>The source of the server's tag combination list (setting tagCombinationList.source).</summary>
public record TagCombinationListSource(TagCombinationListSourceType SourceType, string FileLocation, string[] ManualTags, string TagCombinationListUrl);
