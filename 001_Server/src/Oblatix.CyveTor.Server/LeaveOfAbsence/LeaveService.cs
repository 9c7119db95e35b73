/*
 * Stores, queries and moves users' leave records through approval states, sending notifications as
 * records change. Create, update, delete-request and cancel-request each read the leave's owner,
 * then take a keyed async lock on that owner's user id. Inside the lock they re-read the record,
 * compare the caller's timestamp, check for overlapping days and save, so writes for one user do
 * not interleave. Approver rules depend on the global leave-approval setting and go through
 * CheckApproverAsync. Most writes pass CancellationToken.None to the database, and notifications
 * are sent after the lock is released.
 */
using System.Data;
using Oblatix.ManicTime.Server.Jobs.SystemEvents;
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
    /// Keyed lock shared by the write paths; the key is the leave owner's user id as a string, so
    /// writes for different users run in parallel while the overlap check and save for one user
    /// stay together.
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
    /// Loads every leave and filters in memory. A null UserIds matches all users. The range test is
    /// inclusive on both ends: a leave from 10 to 12 matches a query from 12 to 15, because 12
    /// &lt;= 12 and 15 &gt;= 10.
    /// </summary>
    public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken)
    {
        var allLeaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        var leaves = allLeaves
            .Where(l => (query.UserIds is null || query.UserIds.Contains(l.UserId)) && query.From <= l.To && query.To >= l.From);

        // OnlyApproved only has an effect while approval is required, and it drops only Pending
        // leaves, so Approved and DeleteRequested leaves are still returned.
        if (query.OnlyApproved && _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
        {
            return leaves.Where(x => x.ApprovalStatus != LeaveApprovalStatus.Pending).ToArray();
        }

        return leaves.ToArray();
    }

    /// <summary>
    /// The annual leave type is read on each call and matched by Id against the results of the
    /// query path above.
    /// </summary>
    public async Task<Leave[]> GetAnnualLeavesAsync(LeaveQuery query, CancellationToken cancellationToken)
    {
        var annualLeaveType = await _leaveTypeDatabase.GetAnnualLeaveType(cancellationToken).ConfigureAwait(false);
        var leaves = await GetAsync(query, cancellationToken).ConfigureAwait(false);
        return leaves.Where(l => l.LeaveTypeId == annualLeaveType.Id).ToArray();
    }

    /// <summary>
    /// Returns null without saving when the user already has a leave on any of the requested days.
    /// Throws for a reversed range or when there is no request user.
    /// </summary>
    public async Task<Leave?> CreateAsync(int userIdForLeave, DateOnly from, DateOnly to, int typeId, int? approverId, CancellationToken cancellationToken)
    {
        var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();

        if (to < from)
        {
            throw new ArgumentException("From date is bigger than To date");
        }

        if (!_userAccessor.HasValue)
        {
            throw new InvalidOperationException("Request user not set");
        }

        // The passed approver is replaced by the validated one. When approval is required, a null
        // approver becomes the caller.
        approverId = await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);

        // When approval is required, a caller who is also the approver gets Approved straight
        // away. For example, caller 7 with approverId null resolves to approver 7, provided 7
        // holds EditLeave; any other approver gives Pending. Without required approval the status
        // is NotRequired.
        var approvalStatus = isLeaveApprovalRequired
            ? _userAccessor.User.UserId == approverId ? LeaveApprovalStatus.Approved : LeaveApprovalStatus.Pending
            : LeaveApprovalStatus.NotRequired;

        var leave = Leave.CreateNew(userIdForLeave, typeId, from, to, approvalStatus, approverId);
        Leave savedLeave;
        // The overlap check and the save share this lock, so two concurrent creates for the same
        // user cannot both pass the check.
        using (await _updateLockWithKey.LockAsync(userIdForLeave.ToString(), cancellationToken))
        {
            var leaveForDaysExists = await LeaveForDaysExists(leave, cancellationToken).ConfigureAwait(false);
            if (leaveForDaysExists)
            {
                return null;
            }

            savedLeave = await _leaveDatabase
                .SaveAsync(leave, CancellationToken.None /*do not cancel database update*/)
                .ConfigureAwait(false);
        }

        // Notifications go out after the lock is released, so sending does not hold up other
        // writes for this user.
        await _leaveNotificationSender.SendLeaveCreatedNotificationsAsync(leave, _userAccessor.User.UserId, cancellationToken);

        return savedLeave;
    }

    /// <summary>
    /// Changes dates, type and approver of an existing leave and returns null if the new range
    /// overlaps another leave of the same user. The approval status is carried over unchanged from
    /// the stored record.
    /// </summary>
    public async Task<Leave?> UpdateAsync(int leaveId, DateOnly from, DateOnly to, int typeId, int? approverId, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        if (to < from)
        {
            throw new ArgumentException("From date is bigger than To date");
        }

        if (!_userAccessor.HasValue)
        {
            throw new InvalidOperationException("Request user not set");
        }

        approverId = await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);

        // This first read only supplies the owner's id for the lock key; the authoritative read
        // happens again inside the lock.
        var leaveBeforeForUserIdOnly = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false)
                                       ?? throw new NotFoundException($"Leave with id {leaveId} was not found");

        Leave leaveBefore;
        Leave leaveAfter;
        using (await _updateLockWithKey.LockAsync(leaveBeforeForUserIdOnly.UserId.ToString(), cancellationToken))
        {
            leaveBefore = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false)
                          ?? throw new NotFoundException($"Leave with id {leaveId} was not found");

            //Bump concurrency check to after lock to not report concurrency exception i.e. in case of multiple users trying to update same leave
            if (!timestamp.Equals(leaveBefore.Timestamp))
            {
                throw new ConcurrencyException($"Leave with id {leaveBefore.Id} was already updated");
            }

            // The with-expression keeps the stored Id, UserId, ApprovalStatus and Timestamp, so
            // the overlap check below can skip this leave's own Id and the saved record keeps its
            // status.
            var updatedLeave = leaveBefore with
            {
                From = from,
                To = to,
                LeaveTypeId = typeId,
                ApproverId = approverId
            };

            var leaveForDaysExists = await LeaveForDaysExists(updatedLeave, cancellationToken).ConfigureAwait(false);
            if (leaveForDaysExists)
            {
                return null;
            }

            leaveAfter = await _leaveDatabase
                .SaveAsync(
                    updatedLeave,
                    CancellationToken.None /*do not cancel database update*/)
                .ConfigureAwait(false);
        }

        await _leaveNotificationSender.SendLeaveUpdatedNotificationsAsync(leaveBefore, leaveAfter, _userAccessor.User.UserId, cancellationToken);

        return leaveAfter;
    }

    /// <summary>
    /// Lets the owner of an Approved leave ask the given approver to approve its deletion. The
    /// status becomes DeleteRequested and the approver is replaced.
    /// </summary>
    public async Task<Leave> RequestDelete(int leaveId, int approverId, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        if (_userAccessor.User is null)
        {
            throw new InvalidOperationException("Request user not set");
        }
        //Request delete only for leave in approved state

        var leaveBeforeForLock = await _leaveDatabase
                                     .GetAsync(leaveId, cancellationToken)
                                     .ConfigureAwait(false)
                                 ?? throw new NotFoundException($"Leave with id {leaveId} was not found");


        // The return value is discarded; the call only validates. With approval not required, it
        // always throws here, because approverId always has a value.
        await CheckApproverAsync(approverId, cancellationToken).ConfigureAwait(false);

        Leave leaveAfter;
        // Locked on the owner's id like the other write paths; the record is re-read inside so the
        // timestamp and state checks see the latest version.
        using (await _updateLockWithKey.LockAsync(leaveBeforeForLock.UserId.ToString(), cancellationToken))
        {
            var leave = await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false)
                        ?? throw new NotFoundException($"Leave with id {leaveId} was not found");

            //Bump concurrency check to after lock to not report concurrency exception i.e. in case of multiple users trying to update same leave
            if (!timestamp.Equals(leave.Timestamp))
            {
                throw new ConcurrencyException($"Leave with id {leave.Id} was already updated");
            }

            // Only the owner may request deletion, and only from Approved; any other combination
            // throws without a message.
            if (leave.UserId != _userAccessor.User.UserId || leave.ApprovalStatus != LeaveApprovalStatus.Approved)
            {
                throw new InvalidOperationException();
            }

            leaveAfter = await _leaveDatabase
                .SaveAsync(leave with { ApproverId = approverId, ApprovalStatus = LeaveApprovalStatus.DeleteRequested }, CancellationToken.None /*do not cancel database update*/)
                .ConfigureAwait(false);
        }

        await _leaveNotificationSender.SendLeaveDeleteRequestedNotificationsAsync(leaveAfter, cancellationToken);

        return leaveAfter;
    }


    /// <summary>
    /// Returns a DeleteRequested leave to Approved for its owner. No notification is sent on this
    /// path.
    /// </summary>
    public async Task<Leave> CancelDeleteRequest(int? leaveId, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        //Cancel request delete only for leave in deletion request state

        if (leaveId is null || timestamp is null)
        {
            throw new InvalidOperationException();
        }

        if (!_userAccessor.HasValue)
        {
            throw new InvalidOperationException("Request user not set");
        }

        var leaveBeforeForLock = await _leaveDatabase
                                     .GetAsync(leaveId.Value, cancellationToken)
                                     .ConfigureAwait(false)
                                 ?? throw new NotFoundException($"Leave with id {leaveId} was not found");

        // Re-validates the stored approver. If approval is no longer required and the leave still
        // has an approver, this throws.
        await CheckApproverAsync(leaveBeforeForLock.ApproverId, cancellationToken).ConfigureAwait(false);

        Leave leave;
        using (await _updateLockWithKey.LockAsync(leaveBeforeForLock.UserId.ToString(), cancellationToken))
        {
            var leaveToCancel = await _leaveDatabase.GetAsync(leaveId.Value, cancellationToken).ConfigureAwait(false)
                                ?? throw new NotFoundException($"Leave with id {leaveId} was not found");

            //Bump concurrency check to after lock to not report concurrency exception i.e. in case of multiple users trying to update same leave
            if (!timestamp.Equals(leaveToCancel.Timestamp))
            {
                throw new ConcurrencyException($"Leave with id {leaveToCancel.Id} was already updated");
            }

            // Only the owner may cancel, and only while the status is DeleteRequested.
            if (leaveToCancel.UserId != _userAccessor.User.UserId || leaveToCancel.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
            {
                throw new InvalidOperationException();
            }

            leave = await _leaveDatabase.SaveAsync(leaveToCancel with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None /*do not cancel database update*/)
                .ConfigureAwait(false);
        }

        return leave;
    }

    /// <summary>
    /// Moves a Pending leave to Approved and notifies. This path takes no keyed lock; it relies on
    /// the timestamp check in EnsureValidLeaveForApprover.
    /// </summary>
    public async Task ApproveAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        var leaveToApprove = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leaveToApprove.ApprovalStatus != LeaveApprovalStatus.Pending)
        {
            throw new InvalidOperationException();
        }

        var approveLeave = await _leaveDatabase.SaveAsync(leaveToApprove with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None /*do not cancel database update*/)
            .ConfigureAwait(false);

        await _leaveNotificationSender.SendLeaveApprovedNotificationsAsync(approveLeave, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Denial deletes the record outright, from either Pending or Approved. The notification
    /// receives the deleted record and the approver's notes.
    /// </summary>
    public async Task DenyAsync(int id, string approverNotes, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        var leaveToDeny = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leaveToDeny.ApprovalStatus != LeaveApprovalStatus.Pending && leaveToDeny.ApprovalStatus != LeaveApprovalStatus.Approved)
        {
            throw new InvalidOperationException($"Deny not allowed. Leave status: {leaveToDeny.ApprovalStatus}");
        }

        await _leaveDatabase.DeleteAsync(leaveToDeny.Id, CancellationToken.None /*do not cancel database update*/)
            .ConfigureAwait(false);

        await _leaveNotificationSender.SendLeaveDeclinedNotificationsAsync(leaveToDeny, approverNotes, cancellationToken);
    }

    /// <summary>
    /// Refuses a deletion request: a DeleteRequested leave goes back to Approved, and the notes go
    /// into the notification.
    /// </summary>
    public async Task DenyDeleteAsync(int id, string approverNotes, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        var leaveToDeny = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leaveToDeny.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
        {
            throw new InvalidOperationException();
        }

        var deniedLeave = await _leaveDatabase.SaveAsync(leaveToDeny with { ApprovalStatus = LeaveApprovalStatus.Approved }, CancellationToken.None /*do not cancel database update*/)
            .ConfigureAwait(false);

        await _leaveNotificationSender.SendLeaveDeleteDeniedNotificationsAsync(deniedLeave, approverNotes, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts a deletion request by deleting the DeleteRequested record and notifying with its
    /// last saved state.
    /// </summary>
    public async Task ApproveDeleteAsync(int id, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        var leaveToApprove = await EnsureValidLeaveForApprover(id, timestamp, cancellationToken).ConfigureAwait(false);

        if (leaveToApprove.ApprovalStatus != LeaveApprovalStatus.DeleteRequested)
        {
            throw new InvalidOperationException();
        }

        await _leaveDatabase.DeleteAsync(leaveToApprove.Id, CancellationToken.None /*do not cancel database update*/).ConfigureAwait(false);

        await _leaveNotificationSender.SendLeaveDeleteApprovedNotificationsAsync(leaveToApprove, cancellationToken);
    }

    /// <summary>
    /// With force, every check is skipped and the id is deleted directly. Otherwise a missing leave
    /// returns quietly. Pending leaves, and any leave while approval is not required, are deleted
    /// without permission checks.
    /// </summary>
    public async Task DeleteAsync(int leaveId, bool force, CancellationToken cancellationToken)
    {
        if (!force)
        {
            var leave = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

            if (leave is null)
            {
                return;
            }

            var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();

            if (leave.ApprovalStatus is not LeaveApprovalStatus.Pending && isLeaveApprovalRequired)
            {
                if (!_userAccessor.HasValue)
                {
                    throw new InvalidOperationException("Request user not set");
                }

                // The caller must be the owner or hold EditLeave. Then the owner must also hold
                // EditLeave on the server; for example, owner 5 deleting their own Approved leave
                // is refused if user 5 lacks that right.
                var canDelete = _userAccessor.User.UserId == leave.UserId || _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditLeave);

                if (canDelete)
                {
                    var certificateAuthorized = await IsUserAuthorizedForEditLeaveAsync(leave.UserId, cancellationToken).ConfigureAwait(false);
                    canDelete = certificateAuthorized;
                }

                if (!canDelete)
                {
                    throw new InvalidOperationException($"Delete not allowed. Leave status: {leave.ApprovalStatus}," +
                                                        $" Is approval required {isLeaveApprovalRequired}," +
                                                        $" Current userId:{_userAccessor.User.UserId}, Leave userId {leave.UserId}");
                }
            }
        }

        // Unlike the other writes, this delete passes the caller's token, so it can be cancelled.
        await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
    }

    /// <summary>
    /// Requires EditTeams, then deletes the user's leaves one by one. Cancellation can stop the
    /// loop partway, leaving some leaves deleted and others still stored.
    /// </summary>
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        var allLeaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var leaves = allLeaves.Where(l => userId == l.UserId).Select(l => l.Id).ToArray();

        foreach (var id in leaves)
        {
            await _leaveDatabase.DeleteAsync(id, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shared guard for the approver actions. It throws if approval is not required, if the caller
    /// lacks EditLeave, if the leave is missing, or if the timestamp differs. The mismatch here
    /// raises System.Data's DBConcurrencyException rather than the ConcurrencyException used
    /// elsewhere.
    /// </summary>
    private async Task<Leave> EnsureValidLeaveForApprover(int id, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        if (!_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
        {
            throw new InvalidOperationException("Leave approval not required");
        }

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        var leaveToApprove = await GetAsync(id, cancellationToken).ConfigureAwait(false);

        if (leaveToApprove is null)
        {
            throw new NotFoundException($"Leave with id {id} was not found");
        }

        if (!leaveToApprove.Timestamp.Equals(timestamp))
        {
            throw new DBConcurrencyException($"Leave with id {leaveToApprove.Id} was already updated");
        }

        return leaveToApprove;
    }


    /// <summary>
    /// Returns the validated approver id, or null when approval is not required and no approver was
    /// given; passing an approver while approval is off throws.
    /// </summary>
    private async Task<int?> CheckApproverAsync(int? approverId, CancellationToken cancellationToken)
    {
        if (_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
        {
            // Archived users are excluded, so an archived approver reports "not found".
            var approverQuery = UserDatabaseQuery.All.WithUserId(approverId ?? _userAccessor.User.UserId) with { IncludeArchived = false };

            // SingleOrDefault throws if the query returns more than one user for the id.
            var approver = (await _userDatabase.GetAsync(approverQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault()
                           ?? throw new OperationValidationException($"User {approverQuery.UserIds.Single()} not found");

            // The authorization reader returns only those of the given users who hold EditLeave on
            // the server resource; an empty result means the approver lacks it.
            var result = await _authorizationReader
                .GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, new[] { approver }, cancellationToken);

            if (!result.Any())
            {
                throw new OperationValidationException($"Approver does not have necessary permission");
            }

            return approver.UserId;
        }

        if (approverId.HasValue)
        {
            throw new OperationValidationException("Leave approval not required");
        }

        return null;
    }

    /// <summary>
    /// Reuses the range query for the leave's own user and dates. A shared single day counts as an
    /// overlap, and the leave's own Id is ignored so that an update does not collide with itself.
    /// </summary>
    private async Task<bool> LeaveForDaysExists(Leave leave, CancellationToken cancellationToken)
    {
        var overlappingLeaves = await GetAsync(new LeaveQuery(new[] { leave.UserId }, leave.From, leave.To), cancellationToken).ConfigureAwait(false);

        return overlappingLeaves.Any(l => l.Id != leave.Id);
    }

    /// <summary>
    /// Builds an authorization token for the leave owner rather than using the caller's token.
    /// Returns false when the owner no longer exists; the user's active status goes into the token.
    /// </summary>
    private async Task<bool> IsUserAuthorizedForEditLeaveAsync(int userId, CancellationToken cancellationToken)
    {
        //Logged in user should not have Operation.EditLeave authorization token, so we need to load leave user from database and create token with same authorization as user has on server

        var authorizationUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault() is {} user
            ? new AuthorizationUser(userId, user.ActiveStatus == ActiveStatus.Active)
            : null;

        if (authorizationUser is null)
        {
            return false;
        }

        var leaveUserToken = await _authorizationReader.CreateAuthorizationTokenAsync(authorizationUser, cancellationToken).ConfigureAwait(false);

        return leaveUserToken.IsAuthorized(Operation.EditLeave);
    }
}
