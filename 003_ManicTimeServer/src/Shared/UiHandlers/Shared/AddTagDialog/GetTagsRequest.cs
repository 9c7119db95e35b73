using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.UiHandlers.Shared.AddTagDialog;

/// <summary>The tags the add-tag dialog offers for tagging the time of a user (null: the caller).</summary>
[UiRequest(UiRequestAccess.SignedInUser)]
public record GetTagsRequest(int? UserId, bool IncludeExternalSources) : IRequest<GetTagsResponse>;
