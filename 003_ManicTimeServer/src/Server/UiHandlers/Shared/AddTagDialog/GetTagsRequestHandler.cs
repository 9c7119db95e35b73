/*
 * Answers the add-tag dialog's request for tags by gathering recent tags for one user's server tag
 * timeline. Handle resolves the timeline for the requested user, falling back to the signed-in
 * user, and returns an empty response if there is none. It then waits briefly for the activity
 * report to reach the timeline's latest change. After that it builds the approved-tags container
 * from the user's tag combination lists and, if asked, converts tag combinations from tag sources
 * into recent-tag entries. RecentTagsReader merges all of this for the timeline's publish key.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Server.Plugins.TagSources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Server.TagCombinations;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.UiHandlers.Shared.AddTagDialog;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Oblatix.ManicTime.Server.UiHandlers.Shared.AddTagDialog;

public class GetTagsRequestHandler : IRequestHandler<GetTagsRequest, GetTagsResponse>
{
    private readonly ReportService _reportService;
    private readonly IUserAccessor _userAccessor;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ApprovedTagsService _approvedTagsService;
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly TagEditingUserHelper _tagEditingUserHelper;
    private readonly TagSourceService _tagSourceService;
    private readonly RecentTagsReader _recentTagsReader;

    public GetTagsRequestHandler(
        ReportService reportService,
        IUserAccessor userAccessor,
        ServerTagTimelineService serverTagTimelineService,
        ApprovedTagsService approvedTagsService,
        TagCombinationListService tagCombinationListService,
        TagEditingUserHelper tagEditingUserHelper,
        TagSourceService tagSourceService,
        RecentTagsReader recentTagsReader)
    {
        _reportService = reportService;
        _userAccessor = userAccessor;
        _serverTagTimelineService = serverTagTimelineService;
        _approvedTagsService = approvedTagsService;
        _tagCombinationListService = tagCombinationListService;
        _tagEditingUserHelper = tagEditingUserHelper;
        _tagSourceService = tagSourceService;
        _recentTagsReader = recentTagsReader;
    }

    public async Task<GetTagsResponse> Handle(GetTagsRequest request, CancellationToken cancellationToken)
    {
        // A null UserId means the signed-in user's own timeline.
        var tagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(request.UserId ?? _userAccessor.User.UserId, cancellationToken);

        if (tagTimeline is null)
        {
            return GetTagsResponse.Empty;
        }

        // Waiting first lets the recent-tags read below see report data that includes the
        // timeline's newest change.
        await WaitForReportAsync(cancellationToken, tagTimeline);

        // Receives request.UserId unchanged, possibly null, and leaves resolving the user to
        // TagEditingUserHelper.
        var approvedTagsContainer = await GetApprovedTagsContainerAsync(request.UserId, cancellationToken).ConfigureAwait(false);

        // When external sources are excluded, an empty sequence is passed so the reader still gets
        // a non-null collection.
        var externalSourceTags = request.IncludeExternalSources
            ? await GetExtarnalSourceTagsAsync(cancellationToken).ConfigureAwait(false)
            : Enumerable.Empty<RecentTagModel>();

        var result = await _recentTagsReader.GetAsync(
            tagTimeline.PublishKey,
            approvedTagsContainer,
            externalSourceTags,
            cancellationToken);

        return result;
    }

    private async Task WaitForReportAsync(CancellationToken cancellationToken, Timeline tagTimeline)
    {
        // A timeline with no recorded change has no sequence to wait for, so the wait is skipped.
        var changeId = tagTimeline.GetLastChangeId()?.Sequence;
        if (changeId is null)
        {
            return;
        }

        // Passes the "Activity" report name, the publish key, the change sequence and a
        // five-second limit to ReportService.
        await _reportService.WaitForReportAsync("Activity", tagTimeline.PublishKey, changeId.Value, TimeSpan.FromSeconds(5),
            cancellationToken);
    }

    private async Task<IEnumerable<RecentTagModel>> GetExtarnalSourceTagsAsync(CancellationToken cancellationToken)
    {
        // Collects the tag source's asynchronous stream into an array before mapping it.
        var tagCombinations = await _tagSourceService.GetTagCombinationsAsync(cancellationToken)
            .ToArrayAsync(cancellationToken: cancellationToken);

        // Each combination's display key is reduced to its single tags in one casing. Missing
        // notes become an empty string. The colour comes from the first tag and gets a "#" prefix,
        // so the same first tag produces the same input to RandomColorGenerator.
        return tagCombinations.Select(a => RecentTagModel.Create(a.Tags.GetDisplayKey().GetTagCombinationDisplayKeyFromName().GetAllSingleTagsInSingleCasingFromTagCombination(), a.Notes ?? string.Empty,  0, "#" + RandomColorGenerator.GetRandomColor(a.Tags[0]).ToRgbString(), false));
    }

    private async Task<ApprovedTagsContainer> GetApprovedTagsContainerAsync(int? userId, CancellationToken cancellationToken)
    {
        // Resolves the user whose tag combination lists decide which tags are approved. This call
        // gets CancellationToken.None rather than the request's token.
        var tagEditingUser = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None);
        var tagLists = await _tagCombinationListService.GetUserTagCombinationsAsync(tagEditingUser.UserId, tagEditingUser.Username, cancellationToken);
        // Turns the user's tag combination lists into the container RecentTagsReader uses when
        // assembling results.
        var approvedTagsContainer = _approvedTagsService.GetApprovedTagsContainer(tagLists);
        return approvedTagsContainer;
    }
}
