/*
 * Stores and changes users' leave records: it reads and filters them, creates and edits them with
 * an overlap check, and runs an approval workflow (Pending, Approved, DeleteRequested) whenever
 * the global settings require approval. Create, update, delete request and cancel read the leave
 * again inside a lock keyed by the leave owner's user id and compare a caller-supplied timestamp
 * to catch concurrent edits. Approvers are checked through the user database and the authorization
 * reader. The approval setting is read from a fresh settings snapshot on each call. After a
 * successful save or delete, several paths send a notification through the notification sender.
 */
using System.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService
{
	/// <summary>
	/// Keyed by the leave owner's user id as a string, so that for one user the overlap check and
	/// the save that follows it run together.
	/// </summary>
	private readonly AsyncLockWithKey _updateLockWithKey = new(true);

	private readonly LeaveDatabase _leaveDatabase;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly LeaveNotificationSender _leaveNotificationSender;
	private readonly IUserDatabase _userDatabase;
	private readonly AuthorizationReader _authorizationReader;

	public LeaveService(
		LeaveDatabase leaveDatabase,
		LeaveTypeDatabase leaveTypeDatabase,
		IUserAccessor userAccessor,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		GlobalAppSettings globalAppSettings,
		LeaveNotificationSender leaveNotificationSender,
		IUserDatabase userDatabase,
		AuthorizationReader authorizationReader)
	{
		_leaveDatabase = leaveDatabase;
		_leaveTypeDatabase = leaveTypeDatabase;
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
		_leaveNotificationSender = leaveNotificationSender;
		_userDatabase = userDatabase;
		_authorizationReader = authorizationReader;
	}

	public async Task<Leave?> GetAsync(int id, CancellationToken cancellationToken)
	{
		var leave = await _leaveDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
		return leave;
	}

	public async Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
	{
		var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		return leaves;
	}

	/// <summary>
	/// Loads every leave and filters in memory. A null UserIds matches all users, and the date test
	/// is inclusive on both ends: a query for days 5–10 matches a leave for days 10–12, because 5
	/// &lt;= 12 and 10 &gt;= 10.
	/// </summary>
	public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken)
	{
		var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		var result = leaves.Where(a => (query.UserIds == null || query.UserIds.Contains(a.UserId)) && query.From <= a.To && query.To >= a.From);

		// OnlyApproved removes only Pending leaves, so DeleteRequested leaves are still returned.
		// When approval is not required the flag has no effect.
		if (query.OnlyApproved && _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
			return result.Where(a => a.ApprovalStatus != LeaveApprovalStatus.Pending).ToArray();

		return result.ToArray();
	}

	/// <summary>
	/// Applies the same query, then keeps only leaves whose type id equals the annual leave type's
	/// id.
	/// </summary>
	public async Task<Leave[]> GetAnnualLeavesAsync(LeaveQuery query, CancellationToken cancellationToken)
	{
		var annualLeaveType = await _leaveTypeDatabase.GetAnnualLeaveType(cancellationToken).ConfigureAwait(false);
		var leaves = await GetAsync(query, cancellationToken).ConfigureAwait(false);
		return leaves.Where(a => a.LeaveTypeId == annualLeaveType.Id).ToArray();
	}

	/// <summary>
	/// The status is set here and never re-derived. With approval required it is Approved when the
	/// requesting user is the approver and Pending otherwise; with approval not required it is
	/// NotRequired.
	/// </summary>
	public async Task<Leave?> CreateAsync(int userIdForLeave, DateOnly from, DateOnly to, int typeId, int? approverId, CancellationToken cancellationToken)
	{
		var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();
		if (to < from)
			throw new ArgumentException("From date is bigger than To date");

		if (!_userAccessor.HasValue)
			throw new InvalidOperationException("Request user not set");

		// With approval required and no approver given, CheckApproverAsync falls back to the
		// requesting user. That user must hold EditLeave, and the new leave then comes out
		// Approved.
		approverId = await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);
		var leave = Leave.CreateNew(userIdForLeave, typeId, from, to, isLeaveApprovalRequired ? _userAccessor.User.UserId == approverId ? LeaveApprovalStatus.Approved : LeaveApprovalStatus.Pending : LeaveApprovalStatus.NotRequired, approverId);

		// The overlap check and the save share one lock on the owner's id, so two concurrent
		// creates for the same days cannot both pass the check. The save uses
		// CancellationToken.None so that a write is not abandoned once the check has passed.
		async Task<(bool LeaveExist, Leave SavedLeave)> SaveAndCheckOverlapLeaveInLock()
		{
			using var _ = await _updateLockWithKey.LockAsync(userIdForLeave.ToString(), cancellationToken);

			var leaveExist = await LeaveForDaysExists(leave, cancellationToken).ConfigureAwait(false);
			if (leaveExist)
				return (leaveExist, null)!;
			
			var savedLeave = await _leaveDatabase.SaveAsync(leave, CancellationToken.None).ConfigureAwait(false);
			return (leaveExist, savedLeave);
		}

		var result = await SaveAndCheckOverlapLeaveInLock();

		// An overlapping request returns null without saving or sending any notification.
		if (result.LeaveExist)
			return null;

		// The notification is sent after the lock is released and carries the acting user's id.
		await _leaveNotificationSender.SendLeaveCreatedNotificationsAsync(result.SavedLeave, _userAccessor.User.UserId, cancellationToken);

		return result.SavedLeave;

	}

	public async Task<Leave?> UpdateAsync(int leaveId, DateOnly from, DateOnly to, int typeId, int? approverId, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();
		if (to < from)
			throw new ArgumentException("From date is bigger than To date");

		if (!_userAccessor.HasValue)
			throw new InvalidOperationException("Request user not set");

		approverId = await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);

		// This first read only supplies the owner's id for the lock key. The leave is read again
		// inside the lock, and that copy is the one that gets checked and saved.
		var leaveBeforeForCheck = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false) ??
			throw new NotFoundException($"Leave with id {leaveId} was not found");

		async Task<(Leave LeaveBefore, Leave LeaveAfter)?> SaveAndCheckOverlapLeaveInLock()
		{
			using var _ = await _updateLockWithKey.LockAsync(leaveBeforeForCheck.UserId.ToString(), cancellationToken);
			
			// get leave before to save it as before, check timestamp, overlap
			var leaveBefore = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false) ??
			                  throw new NotFoundException($"Leave with id {leaveId} was not found");

			// A mismatched timestamp means the leave changed since the caller read it, so the
			// update is rejected rather than overwriting that change.
			if (!timestamp.Equals(leaveBefore.Timestamp))
				throw new DBConcurrencyException($"Leave with id {leaveBefore.Id} was already updated");

			// When dates and type are unchanged, for example when only the approver changes, the
			// existing status is kept. Otherwise it is recomputed as in CreateAsync, so an
			// approved leave whose dates are moved by someone other than the approver goes back to
			// Pending.
			var approvalStatus = leaveBefore.From == from && leaveBefore.To == to && leaveBefore.LeaveTypeId == typeId
				? leaveBefore.ApprovalStatus
				: isLeaveApprovalRequired ? _userAccessor.User.UserId == approverId ? LeaveApprovalStatus.Approved : LeaveApprovalStatus.Pending : LeaveApprovalStatus.NotRequired;

			var updatedLeave = leaveBefore with { From = from, To = to, LeaveTypeId = typeId, ApproverId = approverId, ApprovalStatus = approvalStatus };
			// LeaveForDaysExists ignores leaves with the same id, so the edited leave is not
			// counted as overlapping itself.
			var leaveExist = await LeaveForDaysExists(updatedLeave, cancellationToken).ConfigureAwait(false);
			if (leaveExist)
				return null;

			var leaveAfter = await _leaveDatabase.SaveAsync(updatedLeave, CancellationToken.None).ConfigureAwait(false);

			return (leaveBefore, leaveAfter);
		}

		var result = await SaveAndCheckOverlapLeaveInLock();
		if (result is null)
			return null;
		
		await _leaveNotificationSender.SendLeaveUpdatedNotificationsAsync(result.Value.LeaveBefore, result.Value.LeaveAfter, _userAccessor.User.UserId, cancellationToken);

		return result.Value.LeaveAfter;
	}

	/// <summary>
	/// The owner of an approved leave asks an approver to delete it. The approver is validated but
	/// stored exactly as passed in. When approval is not required, CheckApproverAsync throws
	/// because an approver id is given.
	/// </summary>
	public async Task<Leave?> RequestDelete(int leaveId, int approverId, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		if (_userAccessor.User is null)
			throw new InvalidOperationException("Request user not set");

		// get leave before to check lock
		var leaveBeforeForLock = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false) ??
		                         throw new NotFoundException($"Leave with id {leaveId} was not found");

		await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);
		
		async Task<Leave> UpdateRequestForDeleteInLock()
		{
			using var _ = await _updateLockWithKey.LockAsync(leaveBeforeForLock.UserId.ToString(), cancellationToken);
			
			var leave = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false) ??
			            throw new NotFoundException($"Leave with id {leaveId} was not found");

			if (!timestamp.Equals(leave.Timestamp))
				throw new DBConcurrencyException($"Leave with id {leave.Id} was already updated");

			// Only the leave's owner may ask, and only while the status is Approved.
			if (leave.UserId != _userAccessor.User.UserId || leave.ApprovalStatus != LeaveApprovalStatus.Approved)
				throw new InvalidOperationException();

			
			var savedLeave = await _leaveDatabase
				.SaveAsync(leave with { ApproverId = approverId, ApprovalStatus = LeaveApprovalStatus.DeleteRequested },
					CancellationToken.None).ConfigureAwait(false);

			return savedLeave;
		}

		var result = await  UpdateRequestForDeleteInLock();
		
		await _leaveNotificationSender.SendLeaveDeleteRequestedNotificationsAsync(result, cancellationToken);

		return result;
	}

	/// <summary>
	/// Returns a DeleteRequested leave to Approved for its owner; no notification is sent on this
	/// path.
	/// </summary>
	public async Task<Leave?> CancelDeleteRequest(int? leaveId, RandomSequence? timestamp, CancellationToken cancellationToken)
	{
		if (!leaveId.HasValue || timestamp == null)
			throw new InvalidOperationException();

		if (!_userAccessor.HasValue)
			throw new InvalidOperationException("Request user not set");

		// get leave before to check lock
		var leaveBeforeForLock = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false) ??
		                         throw new NotFoundException($"Leave with id {leaveId} was not found");

		// Checks the approver already stored on the leave. With approval required, a null stored
		// approver falls back to the current user; with approval not required, a stored approver
		// makes this call throw.
		await CheckApproverAsync(leaveBeforeForLock.ApproverId, cancellationToken).ConfigureAwait(false);

		async Task<Leave> CancelLeaveRequestForDeleteInLock()
		{
			using var _ = await _updateLockWithKey.LockAsync(leaveBeforeForLock.UserId.ToString(), cancellationToken);
			
			// get leave inside lock to check concurrency
			var leave = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false) ??
			            throw new NotFoundException($"Leave with id {leaveId} was not found");

			if (!timestamp.Equals(leave.Timestamp))
				throw new DBConcurrencyException($"Leave with id {leave.Id} was already updated");

			if (leave.UserId != _userAccessor.User.UserId || leave.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
				throw new InvalidOperationException();

			var cancelledLeave = await _leaveDatabase
				.SaveAsync(leave with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None).ConfigureAwait(false);
			return cancelledLeave;
		}

		var result = await CancelLeaveRequestForDeleteInLock();
		return result;
	}

	/// <summary>
	/// Moves a Pending leave to Approved after the checks in EnsureValidLeaveForApprover.
	/// </summary>
	public async Task ApproveAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		var leaveBeforeApprove = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

		if (leaveBeforeApprove.ApprovalStatus != LeaveApprovalStatus.Pending)
			throw new InvalidOperationException();

		var leaveAfter = await _leaveDatabase.SaveAsync(leaveBeforeApprove with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None).ConfigureAwait(false);

		await _leaveNotificationSender.SendLeaveApprovedNotificationsAsync(leaveAfter, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Denying removes the leave rather than marking it. It is allowed from Pending or Approved,
	/// and the notification receives the record as it was before deletion, together with the
	/// approver's notes.
	/// </summary>
	public async Task DenyAsync(int id, string? approverNotes, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		var leave = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

		if (leave.ApprovalStatus != LeaveApprovalStatus.Pending && leave.ApprovalStatus != LeaveApprovalStatus.Approved)
			throw new InvalidOperationException($"Deny not allowed. Leave status: {leave.ApprovalStatus}");

		await _leaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);

		await _leaveNotificationSender.SendLeaveDeclinedNotificationsAsync(leave, approverNotes, cancellationToken);
	}

	/// <summary>
	/// Rejects a delete request, returning the leave to Approved.
	/// </summary>
	public async Task DenyDeleteAsync(int id, string? approverNotes, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		var leaveBeforeDenyDelete = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

		if (leaveBeforeDenyDelete.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
		{
			throw new InvalidOperationException();
		}

		var leavaAfter = await _leaveDatabase
			.SaveAsync(leaveBeforeDenyDelete with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None).ConfigureAwait(false);

		await _leaveNotificationSender.SendLeaveDeleteDeniedNotificationsAsync(leavaAfter, approverNotes, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Approving a delete request removes the leave and notifies with the record as it was before
	/// deletion.
	/// </summary>
	public async Task ApproveDeleteAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		var leave = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

		if (leave.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
		{
			throw new InvalidOperationException();
		}
		
		await _leaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
		
		await _leaveNotificationSender.SendLeaveDeleteApprovedNotificationsAsync(leave, cancellationToken);
	}

	/// <summary>
	/// With force set, every check is skipped. Otherwise a missing leave returns quietly, and a
	/// Pending leave, or any leave when approval is not required, is deleted without a permission
	/// check.
	/// </summary>
	public async Task DeleteAsync(int leaveId, bool force, CancellationToken cancellationToken = default)
	{
		if (!force)
		{
			var leave = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);
			if (leave == null)
				return;
			
			var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();
			if (leave.ApprovalStatus != LeaveApprovalStatus.Pending && isLeaveApprovalRequired)
			{
				if (!_userAccessor.HasValue)
					throw new InvalidOperationException("Request user not set");

				// This throws when the caller is neither the owner nor holds EditLeave, or when
				// the leave's owner (not the caller) lacks EditLeave. For example, an owner
				// without EditLeave cannot delete their own approved leave this way.
				if ((_userAccessor.User.UserId != leave.UserId &&
				    !_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditLeave)) ||
				    !await IsUserAuthorizedForEditLeaveAsync(leave.UserId, cancellationToken).ConfigureAwait(false))
					throw new InvalidOperationException(
						$"Delete not allowed. Leave status: {leave.ApprovalStatus}," +
						$" Is approval required {isLeaveApprovalRequired}," +
						$" Current userId:{_userAccessor.User.UserId}, Leave userId {leave.UserId}");
			}
		}

		await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
	}

	/// <summary>
	/// Requires EditTeams, then deletes the user's leaves one id at a time without notifications.
	/// </summary>
	public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

		var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		var ids = leaves.Where(a => userId == a.UserId).Select(a => a.Id).ToArray();

		foreach (var id in ids)
		{
			await _leaveDatabase.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Shared guard for the approver actions: approval must be required, the caller must hold
	/// EditLeave, the leave must exist and the timestamp must match. The leave it returns is the
	/// one the caller then saves or deletes.
	/// </summary>
	private async Task<Leave> EnsureValidLeaveForApprover(int id, RandomSequence timestamp, CancellationToken cancellationToken)
	{
		if (!_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
			throw new InvalidOperationException("Leave approval not required");

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

		var leave = await GetAsync(id, cancellationToken).ConfigureAwait(false) ??
		            throw new NotFoundException($"Leave with id {id} was not found");

		if (!leave.Timestamp.Equals(timestamp))
			throw new DBConcurrencyException($"Leave with id {leave.Id} was already updated");

		return leave;
	}

	/// <summary>
	/// With approval required, this resolves the approver, or the current user when none is given,
	/// among users that are not archived. It throws if no such user exists or the user lacks
	/// EditLeave on the server resource, and returns the resolved id. With approval not required,
	/// any approver id is an error and the result is null.
	/// </summary>
	private async Task<int?> CheckApproverAsync(int? approverId, CancellationToken cancellationToken)
	{
		if (_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
		{
			var query = UserDatabaseQuery.All.WithUserId(approverId ?? _userAccessor.User.UserId) with { IncludeArchived = false };
			// SingleOrDefault also throws if the query returns more than one user.
			var approver = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault() ??
				throw new OperationValidationException($"User {query.UserIds!.Single()} not found");

			var userList = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, new[] { approver }, cancellationToken);
			if (userList.Any() == false)
				throw new OperationValidationException("Approver does not have necessary permission");

			return approver.UserId;
		}
		if (approverId != null)
			throw new OperationValidationException("Leave approval not required");

		return null;
	}

	/// <summary>
	/// Searches all of the owner's leaves across the same days with OnlyApproved false, so Pending
	/// leaves count as overlaps too.
	/// </summary>
	private async Task<bool> LeaveForDaysExists(Leave leave, CancellationToken cancellationToken)
	{
		var leaves = await GetAsync(new LeaveQuery(new[] { leave.UserId }, leave.From, leave.To, false), cancellationToken).ConfigureAwait(false);
		var anyExists = leaves.Any(a => a.Id != leave.Id);
		return anyExists;
	}

	/// <summary>
	/// Builds a fresh authorization token for the given user and asks it about EditLeave. A user
	/// who cannot be found yields false, and a Locked status is passed into the token.
	/// </summary>
	private async Task<bool> IsUserAuthorizedForEditLeaveAsync(int userId, CancellationToken cancellationToken)
	{
		var userList = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
		var approver = userList.SingleOrDefault();
		if (approver == null)
			return false;

		var authorizationUser = new AuthorizationUser(userId, approver.ActiveStatus == UserStatus.Locked);
		var token = await _authorizationReader.CreateAuthorizationTokenAsync(authorizationUser, cancellationToken).ConfigureAwait(false);
		return token.IsAuthorized(Operation.EditLeave);
	}
}
