/*
 * Sends in-app notifications and mails about leave requests: creation, edits, delete requests,
 * approvals and denials. Each public method returns early unless the leave has an approver and the
 * current settings snapshot says leave approval is required. Otherwise it asks
 * LeaveNotificationFactory for a notification and a mail. It awaits storing the notification
 * through NotificationService, then starts the mail send through IMailSender without awaiting it.
 * The create and update paths choose which message to build by comparing the acting user with the
 * leave's owner and approver.
 */
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;

public class LeaveNotificationSender
{
    /// <summary>
    /// The factory builds both kinds of message; notifications go to _notificationService and mails
    /// to _mailSender.
    /// </summary>
    private readonly LeaveNotificationFactory _leaveNotificationFactory;
    private readonly NotificationService _notificationService;
    private readonly IMailSender _mailSender;
    /// <summary>
    /// Read through GetSnapshot on every call rather than once in the constructor.
    /// </summary>
    private readonly GlobalAppSettings _appSettings;

    public LeaveNotificationSender( //
        LeaveNotificationFactory leaveNotificationFactory,
        NotificationService notificationService,
        IMailSender mailSender,
        GlobalAppSettings appSettings )
    {
        _leaveNotificationFactory = leaveNotificationFactory;
        _notificationService = notificationService;
        _mailSender = mailSender;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Example: user 5 creating a pending leave with approver 9 gets the approval request; user 7
    /// creating a leave for user 5 gets the other-user message whatever its status. An owner
    /// creating a non-pending leave, or one they approve themselves, gets nothing.
    /// </summary>
    public async Task SendLeaveCreatedNotificationsAsync( //
        Leave leave,
        int currentUserId,
        CancellationToken cancellationToken )
    {
        // With approval off or no approver there is nobody to ask, so neither a notification nor a
        // mail is made.
        if( leave.ApproverId is null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        CreateNotification? createLeaveNotification = null;
        Mail? mail = null;

        if( leave.ApprovalStatus == LeaveApprovalStatus.Pending && leave.ApproverId != currentUserId
            && currentUserId == leave.UserId )
        {
            createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveNotificationAsync( leave );
            mail = await _leaveNotificationFactory.CreateNewLeaveMailAsync( leave, cancellationToken ).ConfigureAwait(
                false );
        }
        else if( currentUserId != leave.UserId )
        {
            createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveForOtherUserNotificationAsync( leave );
            mail = await _leaveNotificationFactory.LeaveForOtherUserCreatedMailAsync( leave, cancellationToken )
                .ConfigureAwait( false );
        }

        // Both stay null when no branch matched, so nothing is stored or sent.
        if( createLeaveNotification is not null )
            await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
                false );

        // The send is started but not awaited, so this method can return before the mail goes out.
        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }

    /// <summary>
    /// Only leaveAfter's approver is checked, so an edit that removes the approver sends nothing.
    /// An edit by someone other than the owner builds the other-user update message. An owner edit
    /// that changes the approver rebuilds the approval request from leaveAfter, as on creation. An
    /// owner edit that keeps the approver sends nothing.
    /// </summary>
    public async Task SendLeaveUpdatedNotificationsAsync( //
        Leave leaveBefore,
        Leave leaveAfter,
        int currentUserId,
        CancellationToken cancellationToken )
    {
        if( leaveAfter.ApproverId is null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        CreateNotification? createLeaveNotification = null;
        Mail? mail = null;

        if( leaveAfter.UserId != currentUserId )
        {
            createLeaveNotification = _leaveNotificationFactory.CreateUpdatedLeaveForOtherUseNotificationAsync(
                leaveAfter );

            mail = await _leaveNotificationFactory.LeaveForOtherUserUpdatedMailAsync( leaveAfter, cancellationToken )
                .ConfigureAwait( false );
        }
        else if( leaveBefore.ApproverId != leaveAfter.ApproverId )
        {
            //Change of the approver means new approval email should be sent
            createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveNotificationAsync( leaveAfter );
            mail = await _leaveNotificationFactory.CreateNewLeaveMailAsync( leaveAfter, cancellationToken ).ConfigureAwait(
                false );
        }

        if( createLeaveNotification is not null )
            await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
                false );

        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }

    /// <summary>
    /// Unlike the create and update paths, every call that passes the guard stores a notification;
    /// only the mail may be null, and then it is skipped.
    /// </summary>
    public async Task SendLeaveDeleteRequestedNotificationsAsync( //
        Leave leave,
        CancellationToken cancellationToken )
    {
        if( leave.ApproverId is null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        var createLeaveNotification = _leaveNotificationFactory.CreateNewLeaveDeleteRequestNotificationAsync( leave );

        var mail = await _leaveNotificationFactory.CreateNewLeaveDeleteRequestMailAsync( leave, cancellationToken ).ConfigureAwait(
                    false );

        await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
            false );

        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }

    /// <summary>
    /// This path also requires the leave to be Approved already, so calling it for a pending or
    /// declined leave does nothing.
    /// </summary>
    public async Task SendLeaveApprovedNotificationsAsync( //
        Leave leave,
        CancellationToken cancellationToken )
    {
        if( leave.ApproverId is null || leave.ApprovalStatus != LeaveApprovalStatus.Approved
            || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        var createLeaveNotification = _leaveNotificationFactory.CreateLeaveApprovedNotificationAsync( leave );

        // The notification is stored before the mail is built, so if building the mail fails, the
        // notification is already in place.
        await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
            false );

        var mail = await _leaveNotificationFactory.CreateLeaveApprovedMailAsync( leave, cancellationToken ).ConfigureAwait(
            false );

        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }

    /// <summary>
    /// Unlike the approval path, ApprovalStatus is not checked, so the caller decides when a leave
    /// counts as declined. The approver notes, which may be null, go into both the notification and
    /// the mail.
    /// </summary>
    public async Task SendLeaveDeclinedNotificationsAsync( //
        Leave leave,
        string? approverNotes,
        CancellationToken cancellationToken )
    {
        if( leave.ApproverId is null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        // Building this notification is awaited, unlike the plain factory calls in the create,
        // update and approval paths.
        var createLeaveNotification = await _leaveNotificationFactory.CreateLeaveDeniedNotificationAsync( //
                leave,
                approverNotes,
                cancellationToken )
            .ConfigureAwait( false );

        await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
            false );

        var mail = await _leaveNotificationFactory.CreateLeaveDeniedMailAsync( leave, approverNotes, cancellationToken )
            .ConfigureAwait( false );

        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }

    /// <summary>
    /// Follows the same sequence as approval, but without a status check: it stores the
    /// notification, then builds and starts the mail.
    /// </summary>
    public async Task SendLeaveDeleteApprovedNotificationsAsync( //
        Leave leave,
        CancellationToken cancellationToken )
    {
        if( leave.ApproverId is null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        var createLeaveNotification = _leaveNotificationFactory.CreateLeaveDeleteApprovedNotificationAsync( leave );

        await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
            false );

        var mail = await _leaveNotificationFactory.CreateLeaveDeleteApprovedMailAsync( leave, cancellationToken ).ConfigureAwait(
            false );

        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }

    /// <summary>
    /// Mirrors the decline path for a delete request and passes the approver notes through to both
    /// messages.
    /// </summary>
    public async Task SendLeaveDeleteDeniedNotificationsAsync( //
        Leave leave,
        string? approverNotes,
        CancellationToken cancellationToken )
    {
        if( leave.ApproverId is null || !_appSettings.GetSnapshot().GetLeaveApprovalRequired() )
            return;

        var createLeaveNotification = await _leaveNotificationFactory //
            .CreateLeaveDeleteDeniedNotificationAsync( leave, approverNotes, cancellationToken )
            .ConfigureAwait( false );

        // As in the other paths, the notification is stored before the mail is built, so it
        // persists even if building the mail fails.
        await _notificationService.CreateAsync( createLeaveNotification, cancellationToken ).ConfigureAwait(
            false );

        var mail = await _leaveNotificationFactory
            .CreateLeaveDeleteDeniedMailAsync( leave, approverNotes, cancellationToken ).ConfigureAwait(
                false );

        if( mail is not null )
            _mailSender.SendAsync( mail, false, cancellationToken ).Forget();
    }
}
