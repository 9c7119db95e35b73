namespace Oblatix.ManicTime.Server.Resources;

/// <summary>An API v2 group (an application, a document, a tag); TextData is the schema's XML of its other values.</summary>
public class GroupResource
{
    public string GroupId { get; set; }

    public string DisplayName { get; set; }

    public string Color { get; set; }

    public bool? SkipColor { get; set; }

    public string FolderId { get; set; }

    public string TextData { get; set; }

    public string DisplayKey { get; set; }

    public string Icon16 { get; set; }

    public string Icon32 { get; set; }
}
