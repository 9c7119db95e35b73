/*
 * Holds the four dashboard sections returned to the UI; any section may be null.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record GetPersonalDashboardResponse(
    PersonalDashboardHeaderModel? HeaderData, 
    PersonalDashboardProgressModel? ProgressData,
    PersonalDashboardUntaggedTimeModel? UntaggedTimeData,
    PersonalDashboardWorkHistoryModel? WorkHistoryData)
{
    /// <summary>
    /// Shared instance with all four sections null, returned when no work summaries exist.
    /// </summary>
    public static GetPersonalDashboardResponse Empty = new(null, null, null, null);
}
