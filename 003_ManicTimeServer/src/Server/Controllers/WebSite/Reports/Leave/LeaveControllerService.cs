/*
 * Builds the data behind the leave and attendance report pages, and passes leave create, update
 * and delete requests on to LeaveService. Most read methods follow one path: CreateLeaveQueryAsync
 * or an inline LeaveQuery picks the user ids and dates, LeaveService returns the matching leaves,
 * and GetLeavesWithUserAndDateTimeAsync attaches the user, leave type, translation, working-day
 * count and checked approver to each leave. The public methods then group, count or reshape that
 * result into groups, legends, charts and per-user yearly summaries. No mutable state is shared
 * between calls; each method creates its own range service from the provider. In several methods,
 * a year of 0 means the current UTC year.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

public class LeaveControllerService
{
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly TeamDatabase _teamDatabase;
	private readonly LeaveService _leaveService;
	private readonly IUserDatabase _userDatabase;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly AnnualLeaveDatabase _annualLeaveDatabase;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserAccessor _userAccessor;
	private readonly TranslationCache _translationCache;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly ITenantAccessor _tenantAccessor;
	private readonly AuthorizationReader _authorizationReader;

	public LeaveControllerService(TeamDatabase teamDatabase, RangeServiceProvider rangeServiceProvider,
		LeaveService leaveService, IUserDatabase userDatabase, LeaveTypeDatabase leaveTypeDatabase,
		GlobalAppSettings globalAppSettings, AnnualLeaveDatabase annualLeaveDatabase,
		IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, TranslationCache translationCache,
		IMultitenancySettings multitenancySettings, ITenantAccessor tenantAccessor, AuthorizationReader authorizationReader)
	{
		_teamDatabase = teamDatabase;
		_rangeServiceProvider = rangeServiceProvider;
		_leaveService = leaveService;
		_userDatabase = userDatabase;
		_leaveTypeDatabase = leaveTypeDatabase;
		_globalAppSettings = globalAppSettings;
		_annualLeaveDatabase = annualLeaveDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_translationCache = translationCache;
		_multitenancySettings = multitenancySettings;
		_tenantAccessor = tenantAccessor;
		_authorizationReader = authorizationReader;
	}

	/// <summary>
	/// Wraps the single leave in an array so it goes through the same enrichment as bulk queries.
	/// That enrichment maps one leave to one result, so Single always finds exactly one item. A
	/// missing id raises NotFoundException instead of returning null.
	/// </summary>
	public async Task<LeaveWithUserAndDateTimeModel> GetWithUserAsync(int id, CancellationToken cancellationToken)
	{
		var leave = await _leaveService.GetAsync(id, cancellationToken).ConfigureAwait(false);
		if (leave is null)
		{
			throw new NotFoundException($"Leave with id {id} was not found");
		}

		var leaves = await GetLeavesWithUserAndDateTimeAsync([leave], cancellationToken).ConfigureAwait(false);
		return LeaveWithUserAndDateTimeModel.Create(leaves.Single());
	}

	/// <summary>
	/// First builds one group per user and drops users whose leave has no working days in the
	/// range. Under Team grouping those per-user groups are thrown away and rebuilt as one group
	/// per team.
	/// </summary>
	public async Task<LeaveByGroup[]> CreateDataForAttendanceDetailsAsync(int? teamId, string[] userIds, int currentUserId,
		DateOnly from, DateOnly to, GroupByUnit groupByUnit)
	{
		var leaveQuery = await CreateLeaveQueryAsync(teamId, userIds, currentUserId, from, to, groupByUnit).ConfigureAwait(false);
		var leaves = await GetLeavesWithUserAndDateTimeAsync(leaveQuery).ConfigureAwait(false);
		var leavesGroupedByUser = leaves.GroupBy(a => a.User).ToArray();
		var rangeService = _rangeServiceProvider.Create();

		var leavesByGroups = leavesGroupedByUser.Select(a =>
			LeaveByGroup.CreateFromResult(a.ToArray(), a.Key.UserId.ToString(), a.Key.Username, a.Key.DisplayName,
			rangeService, from.ToDate(), to.ToDate())).Where(a => a.LeaveWorkDays.Length != 0).ToArray();

		// Teams are limited to those the caller may view timelines for. With no such team, the
		// result is an empty array even when leaves were found.
		if (groupByUnit is GroupByUnit.Team)
		{
			var authorizedTeamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.ViewTimelines);

			if (!authorizedTeamIds.Any())
			{
				return [];
			}

			var teams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
			var authorizedTeams = teams.Where(a => authorizedTeamIds.Contains(a.TeamId));
			var userIdsPerTeams = new List<LeaveByGroup>();

			// Each authorized team gets a group, even when none of its members has leave. A user
			// who belongs to several teams has their leaves counted in each of those teams.
			foreach (var team in authorizedTeams)
			{
				var leavesForTeam = leavesGroupedByUser
					?.Where(a => team.Members.Any(c => c.UserId == a.Key.UserId))
					.SelectMany(a => a).ToArray();

				userIdsPerTeams.Add(LeaveByGroup.CreateFromResult(leavesForTeam, team.TeamId.ToString(), team.Name,
					team.Name, rangeService, from.ToDate(), to.ToDate()));
			}

			return userIdsPerTeams.ToArray();
		}

		return leavesByGroups;
	}

	/// <summary>
	/// Returns the working days of the proposed leave and how far it would take the user over their
	/// annual allowance. A user checking their own leave needs no extra right; checking anyone
	/// else's requires the EditLeave operation.
	/// </summary>
	public async Task<NewAnnualLeaveSummaryModel> GetNewAnnualLeaveSummaryAsync(int userId,
		Interval<DateOnly> newLeave, int? ignoreLeaveId, CancellationToken cancellationToken = default)
	{
		if (userId != _userAccessor.User.UserId)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);
		}

		// Work-free days that are missing from the settings become an empty set, so every weekday
		// counts as a working day.
		var workFreeDays = _globalAppSettings.GetSnapshot().GetWorkFreeDays()?.Select(a => a.Date).ToHashSet() ?? [];
		var newLeaveWorkDays = newLeave.WorkDays(workFreeDays);

		// With the allowance feature off, the overdraft is always reported as 0.
		if (!_globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			return new NewAnnualLeaveSummaryModel(newLeaveWorkDays, 0);
		}

		// The query covers whole calendar years, because the allowance is tracked per year. For
		// example, a leave from 2023-12-28 to 2024-01-03 loads all leaves from 2023-01-01 to
		// 2024-12-31.
		var leaveQuery = new LeaveQuery([userId], new DateOnly(newLeave.Start.Year, 1, 1), new DateOnly(newLeave.End.Year, 12, 31));
		var leaves = await _leaveService.GetAnnualLeavesAsync(leaveQuery, cancellationToken).ConfigureAwait(false);
		// Drops the leave being edited so it is not counted twice next to its new dates. When
		// ignoreLeaveId is null, `a.Id != null` is true for every leave, so none is dropped.
		var allLeaves = leaves.Where(a => a.Id != ignoreLeaveId).Select(a => Interval.Create(a.From, a.To)).Append(newLeave).ToArray();
		var annualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// ToDictionary throws if the user has two allocation rows for the same year.
		var annualLeavesByYear = annualLeaves.Where(a => a.UserId == userId).ToDictionary(a => a.Year);
		// Only years that end below zero add to the total, each by its overdraft. With 2023 at -2
		// and 2024 at +3 remaining, the result is 2; the spare days in 2024 do not offset 2023.
		var totalLeavesRemaining = newLeave.Start.Year
			.Through(newLeave.End.Year)
			.Select(a => YearAnnualLeaveRemainingModel.Create(a, annualLeavesByYear.GetValueOrDefault(a), allLeaves, workFreeDays))
			.Where(a => a.TotalDaysRemaining < 0)
			.Sum(a => -a.TotalDaysRemaining);

		return new NewAnnualLeaveSummaryModel(newLeaveWorkDays, totalLeavesRemaining);
	}

	/// <summary>
	/// Builds one user's yearly legend: remaining annual leave, weekend and work-free day counts,
	/// and working days taken per leave type.
	/// </summary>
	public async Task<AttendanceLegend> CreatePersonalLeaveLegendDataAsync(int year, int userId)
	{
		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);
		var legend = new AttendanceLegend();

		var leaves = await GetLeavesWithUserAndDateTimeAsync(new LeaveQuery([userId], from, to)).ConfigureAwait(false);
		var rangeService = _rangeServiceProvider.Create();

		if (_globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			var annualLeaves = await _annualLeaveDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
			// SingleOrDefault throws if the user has more than one allocation for the year. A
			// missing allocation is passed on as null.
			var allocatedAnnualLeaveForUser = annualLeaves.SingleOrDefault(a => a.Year == from.Year && a.UserId == userId);
			var specialLeaveType = SpecialLeaveType.AnnualLeave.ToString();

			var leavesForUser = leaves.Where(a => a.LeaveType.SpecialType == specialLeaveType)
				.Select(a => Interval.Create(a.From, a.To)).ToArray();

			// Work-free days here come from the range service. GetNewAnnualLeaveSummaryAsync reads
			// them from the settings snapshot instead.
			var workFreeDays = new HashSet<DateOnly>(rangeService.WorkFreeDays.Select(a => a.ToDateOnly()));
			legend.AnnualLeaveRemaining =
				YearAnnualLeaveRemainingModel.Create(from.Year, allocatedAnnualLeaveForUser, leavesForUser, workFreeDays);
		}

		legend.WeekendsCount = rangeService.GetWeekendDays(from.ToDate(), to.ToDate()).Length;
		legend.WorkFreeDaysCount = rangeService.GetWorkFreeDays(from.ToDate(), to.ToDate(), true).Length;

		// Per-type totals use the working-day count worked out during enrichment, for every leave
		// type, not just annual leave.
		legend.Types = leaves.GroupBy(a => a.LeaveType)
			.Select(a => new LeaveByTypeTotalWorkDays(a.Key, a.Sum(c => c.NoOfWorkingDays))).ToArray();

		return legend;
	}

	public async Task<LeaveWithUserAndDateTimeModel[]> GetForUsersAsync(int? teamId, string[] userIds, int currentUserId,
		GroupByUnit groupByUnit, CancellationToken cancellationToken)
	{
		// DateOnly.MinValue to MaxValue means no date limit: every leave of the selected users is
		// returned.
		var leaveQuery = await CreateLeaveQueryAsync(teamId, userIds, currentUserId, DateOnly.MinValue, DateOnly.MaxValue, groupByUnit).ConfigureAwait(false);
		var leaves = await GetLeavesWithUserAndDateTimeAsync(leaveQuery, cancellationToken).ConfigureAwait(false);
		return leaves.Select(LeaveWithUserAndDateTimeModel.Create).ToArray();
	}

	/// <summary>
	/// Totals the legend from day items that are already built. Absences count only on days that
	/// are neither weekend nor work-free; active days count on any day. Null user entries match
	/// neither count.
	/// </summary>
	public AttendanceLegend CreateAttendanceLegendData(AttendanceDetailsViewModelItem[] attendanceDetailsViewModelItems)
	{
		var legend = new AttendanceLegend();

		foreach (var attendanceDetailsViewModelItem in attendanceDetailsViewModelItems)
		{
			legend.AbsentDaysCount +=
				attendanceDetailsViewModelItem.Users.Count(a =>
					a?.AttendanceStatus == AttendanceStatus.Absent &&
					attendanceDetailsViewModelItem is { IsWeekend: false, WorkFreeDay: null });

			legend.ActiveDaysCount += attendanceDetailsViewModelItem.Users.Count(a => a?.AttendanceStatus == AttendanceStatus.Active);

			// A day that is both a weekend and a work-free day adds to both counters.
			legend.WeekendsCount = attendanceDetailsViewModelItem.IsWeekend ? legend.WeekendsCount + 1 : legend.WeekendsCount;
			legend.WorkFreeDaysCount = attendanceDetailsViewModelItem.WorkFreeDay is not null
				? legend.WorkFreeDaysCount + 1
				: legend.WorkFreeDaysCount;
		}

		// Leave on weekends and work-free days is left out, so the type totals count leave on
		// working days only.
		var leaveTypes = attendanceDetailsViewModelItems
			.Where(a => a is { LeaveTypesWithUsers: not null, IsWeekend: false, WorkFreeDay: null })
			.SelectMany(a => a.LeaveTypesWithUsers!).ToArray();

		// With no leave on working days, Types is not set and keeps the legend's default value.
		if (leaveTypes.Any())
		{
			var groupByLeaveModelType = leaveTypes.GroupBy(a => a?.Type);
			legend.Types = CreateTypes(groupByLeaveModelType);
		}

		return legend;
	}

	/// <summary>
	/// Picks the group that one screen shows. Under Team grouping with one selection, the first
	/// group is returned (null when there is none). Under Team grouping with several selections,
	/// the work days of all groups are merged into one new group whose other properties keep their
	/// defaults.
	/// </summary>
	public LeaveByGroup GetLeavesByGroup(LeaveByGroup[] leavesByGroups, bool isSingleUser, GroupByUnit groupByUnit, string groupId)
	{
		if (groupByUnit is GroupByUnit.Team && isSingleUser)
		{
			return leavesByGroups.FirstOrDefault();
		}

		if (groupByUnit is GroupByUnit.Team && !isSingleUser)
		{
			return new LeaveByGroup
			{
				LeaveWorkDays = leavesByGroups.SelectMany(a => a.LeaveWorkDays).ToArray()
			};
		}

		// An id such as "12;x" is matched on "12", the same way CreateLeaveQueryAsync parses user
		// ids. SingleOrDefault throws if two groups share that id.
		return leavesByGroups.SingleOrDefault(a => a.GroupId == (groupId.Contains(';') ? groupId.Split(";").First() : groupId));
	}

	/// <summary>
	/// Builds the chart items from the user's leaves for the year, then appends weekend and
	/// work-free items after them. The leave items therefore come first in Items, not in date
	/// order.
	/// </summary>
	public async Task<LeaveChartViewModel> GetUserChartDataAsync(int year, int currentUserId, CancellationToken cancellationToken)
	{
		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

		var rangeService = _rangeServiceProvider.Create();

		var leaves = await GetLeavesForYearForCurrentUserAsync(year, currentUserId, cancellationToken).ConfigureAwait(false);
		var workFreeDays = _globalAppSettings.GetSnapshot().GetWorkFreeDays().Where(a => from.ToDate().ToDateOnly() <= a.Date &&
		                         a.Date <= to.ToDate().ToDateOnly()).ToArray();

		// The query was already limited to currentUserId; this filter also keeps the chart to that
		// user if the service returns anything wider.
		var leaveChartViewModel = LeaveChartViewModel.CreateFromResult(leaves.Where(a => a.User.UserId == currentUserId).ToArray(),
			rangeService, from.ToDate(), to.ToDate(), workFreeDays);
		var weekendsAndWorkFreeDays = GetWeekendsAndWorkFreeDaysAsync(from, to);

		leaveChartViewModel.Items = leaveChartViewModel.Items.Concat(weekendsAndWorkFreeDays).ToArray();
		return leaveChartViewModel;
	}

	/// <summary>
	/// Returns one item per weekend day with the weekend flag set, then one item per configured
	/// work-free day inside the range, carrying its model. A date that is both produces two items.
	/// No await happens here; the work is done synchronously.
	/// </summary>
	public LeaveChartViewModelItem[] GetWeekendsAndWorkFreeDaysAsync(DateOnly from, DateOnly to)
	{
		var rangeService = _rangeServiceProvider.Create();
		var leaveChartViewModelItems = new List<LeaveChartViewModelItem>();

		var weekendDays = rangeService.GetWeekendDays(from.ToDate(), to.ToDate());
		leaveChartViewModelItems.AddRange(weekendDays.Select(a => new LeaveChartViewModelItem(a.Date, null, true, null, null)));

		var workFreeDays = _globalAppSettings.GetSnapshot().GetWorkFreeDays().Where(a => from.ToDate().ToDateOnly() <= a.Date &&
		           a.Date <= to.ToDate().ToDateOnly()).ToArray();

		leaveChartViewModelItems.AddRange(workFreeDays.Select(a => new LeaveChartViewModelItem(a.Date.ToDateTime(),
			WorkFreeDayModel.Create(a), false, null, null)));

		return leaveChartViewModelItems.ToArray();
	}

	public async Task<LeaveWithUserAndDateTimeModel[]> GetLeavesForYearForCurrentUserAsync(int year, int currentUserId,
		CancellationToken cancellationToken)
	{
		// A year of 0 becomes the current UTC year, giving a range from 1 January to 31 December.
		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

		var leaves = await GetLeavesWithUserAndDateTimeAsync(new LeaveQuery([currentUserId], from, to), cancellationToken).ConfigureAwait(false);
		return leaves.Select(LeaveWithUserAndDateTimeModel.Create).ToArray();
	}

	/// <summary>
	/// A present leaveId means update, and then timestamp is required: it is passed to the update
	/// call, which may report a concurrency conflict. When timestamp is missing, the
	/// ArgumentNullException is not caught and reaches the caller. A null result from the service
	/// is reported as InvalidOperation.
	/// </summary>
	public async Task<EditLeaveResult> SaveAsync(int? leaveId, int userIdForLeave, DateOnly from, DateOnly to, int leaveTypeId,
		int? approverId, RandomSequence? timestamp, CancellationToken cancellationToken)
	{
		try
		{
			var leave = leaveId.HasValue
				? await _leaveService.UpdateAsync(leaveId.Value, from, to, leaveTypeId, approverId, timestamp ?? throw new ArgumentNullException(nameof(timestamp)), cancellationToken)
				: await _leaveService.CreateAsync(userIdForLeave, from, to, leaveTypeId, approverId, cancellationToken);

			return leave != null ? EditLeaveResult.Success : EditLeaveResult.InvalidOperation;
		}
		catch (DBConcurrencyException)
		{
			return EditLeaveResult.ConcurrencyError;
		}
	}

	/// <summary>
	/// Reports Success unless LeaveService throws a concurrency exception; other exceptions reach
	/// the caller unchanged.
	/// </summary>
	public async Task<EditLeaveResult> RequestDelete(int leaveId, int approverId, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		try
		{
			await _leaveService.RequestDelete(leaveId, approverId, timestamp, cancellationToken);
			return EditLeaveResult.Success;
		}
		catch (DBConcurrencyException)
		{
			return EditLeaveResult.ConcurrencyError;
		}
	}

	/// <summary>
	/// Reports Success unless LeaveService throws a concurrency exception; other exceptions reach
	/// the caller unchanged.
	/// </summary>
	public async Task<EditLeaveResult> CancelDeleteRequest(int? leaveId, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		try
		{
			await _leaveService.CancelDeleteRequest(leaveId, timestamp, cancellationToken);
			return EditLeaveResult.Success;
		}
		catch (DBConcurrencyException)
		{
			return EditLeaveResult.ConcurrencyError;
		}
	}

	/// <summary>
	/// Builds one row per displayed user with working days taken per leave type for the year, plus
	/// remaining annual leave when that feature is on. Calling it requires the EditLeave operation.
	/// </summary>
	public async Task<LeaveDaysByUserByLeaveTypeForYearModel[]> GetLeaveSummaryDataAsync(int year, CancellationToken cancellationToken = default)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

		var from = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 1, 1);
		var to = new DateOnly(year == 0 ? DateTime.UtcNow.Year : year, 12, 31);

		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

		// With multitenancy on, the list is cut down to the single user tied to the current
		// tenant.
		if (_multitenancySettings.Enabled)
		{
			users = users.Where(a => a.UserId == _tenantAccessor.Tenant.UserId).ToArray();
		}

		var query = new LeaveQuery(users.Select(a => a.UserId).ToArray(), from, to, true);

		var leaves = await GetLeavesWithUserAndDateTimeAsync(query, CancellationToken.None).ConfigureAwait(false);
		var leavesByUserIds =
			leaves.GroupBy(a => a.User.UserId).ToDictionary(a => a.Key, a => a.ToArray());

		var rangeService = _rangeServiceProvider.Create();

		// Stays null when the allowance feature is off. The null-conditional Invoke below then
		// passes null as the remaining-leave part of every row.
		Func<int, YearAnnualLeaveRemainingModel>? createAnnualLeaveRemainingForUser = null;

		if (_globalAppSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled())
		{
			var annualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// Allocations are keyed by user for the requested year only; duplicate rows for one
			// user in that year make ToDictionary throw.
			var annualLeaveByUserId = annualLeaves.Where(a => a.Year == from.Year).ToDictionary(a => a.UserId);

			var annualLeaveType = SpecialLeaveType.AnnualLeave.ToString();
			// Only leaves whose type is marked as annual leave count against the allowance. A user
			// with none gets an empty array below.
			var leavesByUserId = leavesByUserIds.ToDictionary(a => a.Key,
				a => a.Value.Where(c => c.LeaveType.SpecialType == annualLeaveType).Select(d => Interval.Create(d.From, d.To)).ToArray());

			var workFreeDays = new HashSet<DateOnly>(rangeService.WorkFreeDays.Select(a => a.ToDateOnly()));

			createAnnualLeaveRemainingForUser = a =>
			{
				return YearAnnualLeaveRemainingModel.Create(from.Year,
					annualLeaveByUserId.GetValueOrDefault(a),
					leavesByUserId.GetValueOrDefault(a) ?? [], workFreeDays);
			};
		}

		return users.Select(a => new { User = a, Leaves = leavesByUserIds.GetValueOrDefault(a.UserId) })
			.Where(a => LeaveUserHelper.ShouldDisplayUser(a.User.ActiveStatus == (int)ServerUserStatus.Archived, false, a.Leaves != null))
			.Select(a =>
			{
				var user = LeaveUserModel.Create(a.User);

				// Working days are counted again here from each leave's dates with the range
				// service, rather than taken from the enriched leave.
				return new LeaveDaysByUserByLeaveTypeForYearModel(user, a.Leaves?.GroupBy(f => f.LeaveType)
					.Select(g => new LeaveByTypeTotalWorkDays(g.Key, g.Sum(c => rangeService.GetWorkDays(c.From.ToDate(), c.To.ToDate()).Length)))
					.ToArray() ?? [], createAnnualLeaveRemainingForUser?.Invoke(a.User.UserId));
			}).ToArray();
	}

	/// <summary>
	/// Each item lists the usernames on leave of one type for one day, so summing their lengths
	/// gives person-days. For example, two days with 3 and 1 users give 4. The type is taken from
	/// the group's first item.
	/// </summary>
	private LeaveByTypeTotalWorkDays[] CreateTypes(IEnumerable<IGrouping<LeaveTypeModel, LeaveTypeWithUsernames>> groupByLeaveModelType)
	{
		return groupByLeaveModelType
			.Select(a => new { type = a, one = a.First() }).Select(e =>
			new LeaveByTypeTotalWorkDays(e.one.Type, e.type.Sum(c => c.Usernames.Length))).ToArray();
	}

	/// <summary>
	/// Chooses the users in this order: a team id gives that team's members; a single id "0" means
	/// the current user; explicit ids are parsed, using only the text before any ';'; no ids at all
	/// means every team member under Team grouping, otherwise every user. A non-numeric id makes
	/// int.Parse throw FormatException.
	/// </summary>
	private async Task<LeaveQuery> CreateLeaveQueryAsync(int? teamId, string[] userIds, int currentUserId, DateOnly from, DateOnly to, GroupByUnit groupByUnit)
	{
		var usersIdsFromQuery = Array.Empty<int>();

		if (teamId.HasValue)
		{
			var team = await _teamDatabase.GetAsync(teamId.Value, CancellationToken.None).ConfigureAwait(false);
			usersIdsFromQuery = team.Members.Select(a => a.UserId).ToArray();
		}
		else if (userIds is [{ } singleUserId] && singleUserId == "0")
		{
			usersIdsFromQuery = [currentUserId];
		}
		else if (userIds.Length is not 0)
		{
			usersIdsFromQuery = userIds.Select(a =>
				a.Contains(';') ? int.Parse(a.Split(";").First()) : int.Parse(a)).ToArray();
		}
		else if (userIds.Length is 0)
		{
			// Distinct is needed because a user can belong to several teams and would otherwise be
			// queried more than once.
			if (groupByUnit is GroupByUnit.Team)
			{
				var teams = await _teamDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);

				usersIdsFromQuery = teams.SelectMany(a => a.Members)
					.Select(a => a.UserId).Distinct().ToArray();
			}
			else
			{
				var users = await _userDatabase.GetAllUsersAsync(CancellationToken.None).ConfigureAwait(false);
				usersIdsFromQuery = users.Select(a => a.UserId).ToArray();
			}
		}

		return new LeaveQuery(usersIdsFromQuery, from, to, true);
	}

	/// <summary>
	/// The count is the number of working days the range service finds between the leave's From and
	/// To.
	/// </summary>
	private int GetNoOfWorkingDays(RangeService rangeService, LeaveOfAbsence.Leave a) =>
		rangeService.GetWorkDays(a.From.ToDate(), a.To.ToDate()).Length;

	private async Task<LeaveWithUserAndDateTime[]> GetLeavesWithUserAndDateTimeAsync(LeaveQuery query, CancellationToken cancellationToken = default)
	{
		var leaves = await _leaveService.GetAsync(query, cancellationToken).ConfigureAwait(false);
		return await GetLeavesWithUserAndDateTimeAsync(leaves, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Loads all users, all leave types and the translation once per call, then matches each leave
	/// by id. A leave that points to an unknown user or leave type makes the dictionary indexer
	/// throw KeyNotFoundException.
	/// </summary>
	private async Task<LeaveWithUserAndDateTime[]> GetLeavesWithUserAndDateTimeAsync(LeaveOfAbsence.Leave[] leaves,
		CancellationToken cancellationToken = default)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		var userById = users.ToDictionary(a => a.UserId);

		var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		var leaveTypeById = leaveTypes.ToDictionary(a => a.Id);

		var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
			.ConfigureAwait(false);

		var rangeService = _rangeServiceProvider.Create();

		// An approver is kept only if they currently have the server-wide EditLeave right;
		// otherwise the approver id is cleared to null. A null ApproverId stays null either way,
		// because `a.ApproverId` is returned only when the lookup succeeds.
		var globalUsersWithApprover = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server,
			Operation.EditLeave, users, cancellationToken).ConfigureAwait(false);
		var approverIds = globalUsersWithApprover.Select(a => a.UserId).ToHashSet();

		return leaves.Select(a => LeaveWithUserAndDateTime.Create(a, userById[a.UserId], leaveTypeById[a.LeaveTypeId],
			approverIds.Contains(a.ApproverId ?? 0) ? a.ApproverId : null, GetNoOfWorkingDays(rangeService, a), translation)).ToArray();
	}
}
