namespace Oblatix.ManicTime.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>The tags to offer: those used lately, then those of the plug-ins' tag sources.</summary>
public record GetTagsResponse(RecentTagModel[] Tags)
{
    public static readonly GetTagsResponse Empty = new(Array.Empty<RecentTagModel>());
}
