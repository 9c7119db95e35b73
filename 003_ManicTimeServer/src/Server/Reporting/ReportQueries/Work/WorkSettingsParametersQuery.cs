/*
 * Names the users and the date range whose work settings are read.
 */
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettingsParametersQuery(int[] UserIds, DateOnly From, DateOnly To);
