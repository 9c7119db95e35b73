/*
 * Builds one WorkSettingsByUserIdParameters from a query. GetByUserAsync filters work-free days
 * from a settings snapshot, then awaits leave types and leaves. It reads the expected-hours,
 * custom-hours, day-start and active-time settings from a second snapshot. User ids and dates pass
 * through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Time;
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public class WorkSettingsParametersReader
{
	private readonly LeaveService _leaveService;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly GlobalAppSettings _appSettings;

	public WorkSettingsParametersReader(
		LeaveService leaveService,
		LeaveTypeDatabase leaveTypeDatabase,
		GlobalAppSettings appSettings
	)
	{
		_leaveService = leaveService;
		_leaveTypeDatabase = leaveTypeDatabase;
		_appSettings = appSettings;
	}

	/// <summary>
	/// Shared fallback, so the result holds an empty map instead of null when no custom hours
	/// qualify.
	/// </summary>
	private static readonly Dictionary<int, TimeSpanSeconds> EmptyCustomWorkSettings = new ();

	public async Task<WorkSettingsByUserIdParameters> GetByUserAsync(
		WorkSettingsParametersQuery query,
		CancellationToken cancellationToken = default
	)
	{
		// Keeps work-free days inside From..To, inclusive at both ends.
		var workFreeDays = _appSettings
			.GetSnapshot()
			.GetWorkFreeDays()
			.Where(a => a.Date >= query.From && a.Date <= query.To)
			.ToArray();

		var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken)
			.ConfigureAwait(false);

		// Leaves use the same From..To range as the work-free days.
		var leavesQuery = new LeaveQuery(null, query.From, query.To, true);
		var leaves = await _leaveService.GetAsync(leavesQuery, cancellationToken).ConfigureAwait(false);
		var settings = _appSettings.GetSnapshot();
		var expectedWorkHoursSettings = settings.GetWorkTimeExpectedWorkHours();
		var customWorkTimeSettings = settings.GetWorkTimeCustomWorkTime();
		// Only entries with expected hours enabled and a value set are kept, so Hours 7.5 becomes
		// 7 h 30 min. A null list gives null here. ToDictionary throws on a repeated OwnerId.
		var customExpectedWorkDayWorktimes = customWorkTimeSettings
			?.Where(a => a is
			{
				ExpectedWorkHours.Enabled: true,
				ExpectedWorkHours.Hours: { }
			})
			.ToDictionary(
				a => a.OwnerId,
				a => (TimeSpanSeconds)TimeSpan.FromHours(a.ExpectedWorkHours!.Hours!.Value)
			);

		return new WorkSettingsByUserIdParameters(
			query.UserIds,
			query.From,
			query.To,
			settings.GetDayStartShift(),
			expectedWorkHoursSettings.Enabled ?
				(TimeSpanSeconds)TimeSpan.FromHours(expectedWorkHoursSettings.Hours) :
				TimeSpanSeconds.Zero,
			customExpectedWorkDayWorktimes is { Count: > 0 } ?
				customExpectedWorkDayWorktimes :
				EmptyCustomWorkSettings,
			settings.GetWorkTimeActiveTime().Source,
			workFreeDays,
			leaves,
			leaveTypes
		);
	}
}
