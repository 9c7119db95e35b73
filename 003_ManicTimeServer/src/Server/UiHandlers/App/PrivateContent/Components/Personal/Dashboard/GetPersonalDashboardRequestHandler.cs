/*
 * Builds the four sections of a signed-in user's personal dashboard from a single work-summary
 * read. Handle loads the user's dashboard settings first, because the header's data range depends
 * on the configured first day of the week. It then asks each section model for the dates it needs
 * and reads work summaries for those dates, limited to the user's own timelines. Each model is
 * created from that shared result. If no summaries come back, the response has every section null.
 */
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Timelines;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public class GetPersonalDashboardRequestHandler : IRequestHandler<GetPersonalDashboardRequest, GetPersonalDashboardResponse>
{
    private readonly IUserAccessor _userAccessor;
    private readonly PersonalDashboardSettingsReader _settingsReader;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;

    public GetPersonalDashboardRequestHandler(IUserAccessor userAccessor, PersonalDashboardSettingsReader settingsReader, DayWorkSummaryReader dayWorkSummaryReader)
    {
        _userAccessor = userAccessor;
        _settingsReader = settingsReader;
        _dayWorkSummaryReader = dayWorkSummaryReader;
    }

    public async Task<GetPersonalDashboardResponse> Handle(GetPersonalDashboardRequest request, CancellationToken cancellationToken)
    {
        // Settings must come before the date span, since FirstDayOfWeek shapes the header interval
        // and the other fields feed the model factories below.
        var settings = await _settingsReader.GetAsync(_userAccessor.User.UserId, cancellationToken);

        // Each section reports its own required interval around the requested date. GetSpan
        // combines them into one Start/End, so a single query covers every section.
        var dataDateSpan = new[]
        {
            PersonalDashboardHeaderModel.GetDataDateInterval(request.Date, settings.FirstDayOfWeek),
            PersonalDashboardProgressModel.GetDataDateInterval(request.Date),
            PersonalDashboardUntaggedTimeModel.GetDataDateInterval(request.Date),
            PersonalDashboardWorkHistoryModel.GetDataDateInterval(request.Date)
        }.GetSpan();

        // The with expression keeps the rest of the GroupByUser query but replaces Filter. Only
        // timelines whose OwnerId is the current user's id are summarised.
        var query = DayWorkSummaryQuery.GroupByUser(dataDateSpan.Start, dataDateSpan.End, null, true) with
        {
            Filter = (Timeline a) => a.OwnerId == _userAccessor.User.UserId
        };
        var workSummaries = await _dayWorkSummaryReader.GetSingleAsync(query, cancellationToken).ConfigureAwait(false);

        // A null read yields the shared Empty response, not partly built sections.
        if (workSummaries is null)
        {
            return GetPersonalDashboardResponse.Empty;
        }

        // All four models take the same workSummaries and request.Date. Each model picks out its
        // own part of the wider span.
        var headerData = PersonalDashboardHeaderModel.Create(request.Date , settings.FirstDayOfWeek , settings.ExpectedWorkHourEnabled, workSummaries);
        var progressData = PersonalDashboardProgressModel.Create(request.Date, settings.DayStartShift, settings.ExpectedWorkTime, settings.RequiredStartTimeOfDay, settings.RequiredEndTimeOfDay,workSummaries);
        var untaggedTimeData = PersonalDashboardUntaggedTimeModel.Create(request.Date , workSummaries);
        var workHistoryDate = PersonalDashboardWorkHistoryModel.Create(request.Date, settings.FirstActiveDate, workSummaries, request.Date);

        return new GetPersonalDashboardResponse(headerData, progressData, untaggedTimeData, workHistoryDate);
    }
}
