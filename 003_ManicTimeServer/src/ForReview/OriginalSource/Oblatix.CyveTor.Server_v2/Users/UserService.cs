/*
 * Handles lifecycle operations on server users: hard password resets, email changes, deactivation
 * that removes everything tied to a user, a license-limit check and permission checks. Each public
 * method that changes a user first confirms the user is active and, if not, returns null or
 * nothing without raising an error. Deactivation strips source details from the passed ServerUser,
 * then RemoveAllUserReferencesAsync deletes the user's data store by store in a fixed order.
 * Collaborators that are not repositories are resolved from ServiceProvider at each use rather
 * than held in fields.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.AccessTokens;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Messages;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Tracking;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Works on an active user only, and returns a ServerUser that carries just the user id, not
    /// the name or other fields of manicTimeUser.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        // Silently fail if this user is not active.
        if (!await ContainsActiveUserAsync(manicTimeUser, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The user's action entities are cleared before the new hash is written, so if the clear
        // throws, the stored password stays unchanged.
        await ActionEntityRepository.ClearAllAsync(manicTimeUser.UserId, cancellationToken).ConfigureAwait(false);
        // The new secret is Password, or Token when Password is null; if both are null, null is
        // passed on as the secret.
        await SetPasswordHashAsync(manicTimeUser, manicTimeUser.Password ?? manicTimeUser.Token, cancellationToken).ConfigureAwait(false);

        return new ServerUser(manicTimeUser.UserId);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        // Silently fail if this user is not active.
        if (!await ContainsActiveUserAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Only change the email if the logged-in name is not a Windows account.
        var windowsUsers = (await MetadataRepository.GetRangeByKeyAsync("WindowsUser", cancellationToken).ConfigureAwait(false)).Where(v => v.OwnerId.GetValueOrDefault() == userId && v.OwnerType == "User").ToArray();
        if (!windowsUsers.Any())
        {
            // The cast assumes the stored source is a ManicTimeUser; any other IUserSource type
            // throws InvalidCastException here.
            var manicTimeUser = (ManicTimeUser)await UserSourceRepository.GetUserSourceAsync(userId, cancellationToken).ConfigureAwait(false);
            var usernameUsed = manicTimeUser.Username;
            // The current username is passed back so only the email changes, and a null email is
            // stored as an empty string.
            await UserRepository.SetUserEmailAsync(manicTimeUser, usernameUsed, email ?? "", cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        // Delegates directly to the repository; expiry is decided there.
        await UserSourceRepository.RemoveAllExpiredPasswordResetsAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        await UserRepository.SetMailErrorAsync(userId, mailError, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only builds the object in memory; nothing is stored until it is passed to another method.
    /// </summary>
    public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null, string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Silently fail if this user is not active.
        if (!await ContainsActiveUserAsync(serverUser.UserId, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The source details are removed from the caller's instance, and this same instance is
        // returned.
        serverUser.RemoveUserSourceInformation();

        await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }

    /// <summary>
    /// Can only be called on Windows. NotSupportedException is ignored without logging, and any
    /// other failure is logged and not rethrown, so a failed directory lookup never fails the
    /// caller.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        if (user == null)
            return;

        try
        {
            var windowsUser = ServiceProvider.GetService<IWindowsServices>().GetWindowsUser(user.Username);
            // A null Windows user or an unchanged full name leaves the display name as it is.
            if (windowsUser != null && windowsUser.FullName != user.DisplayName)
            {
                await UpdateDisplayNameAsync(user, windowsUser.FullName, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (NotSupportedException) // we're not on Windows
        {
        }
        catch (Exception e)
        {
            // The logging task is waited on synchronously, which blocks the current thread until
            // it completes or is cancelled.
            ServiceProvider.GetService<ILoggingService>().Error("Failed updating name from Active Directory", e).Wait(cancellationToken);
        }
    }

    /// <summary>
    /// The steps run one after another, and there is no rollback. If any step throws, the later
    /// steps never run, and the deletions already made stay in place.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await WorkScheduleRepository.DeleteAllUserWorkSchedulesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await SettingRepository.DeleteUserTotalsTrackingSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await RemovedAllAccessTokensAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await ServerUserRepository.DeleteWindowsUserCaptionPatternAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        // This removes metadata the user owns; the next four calls remove map entries under other
        // owners whose value is this user's id.
        await MetadataRepository.DeleteByOwnerAsync(user.UserId, "User", cancellationToken).ConfigureAwait(false);
        await MetadataRepository.DeleteByKeyValueAsync(MetadataKey.InitialUserKey, user.UserId, cancellationToken).ConfigureAwait(false);
        await MetadataRepository.DeleteByKeyValueAsync(MetadataKey.ProcessUserMapKey, user.UserId, cancellationToken).ConfigureAwait(false);
        await MetadataRepository.DeleteByKeyValueAsync(MetadataKey.IpAddressUserMapKey, user.UserId, cancellationToken).ConfigureAwait(false);
        await MetadataRepository.DeleteByKeyValueAsync(MetadataKey.RdpClientNameUserMapKey, user.UserId, cancellationToken).ConfigureAwait(false);
        // Team memberships and annual leave settings are handled last, after all repository
        // deletions.
        await DeleteAllTeamMemberships(user, cancellationToken).ConfigureAwait(false);
        await DissociateAnnualLeavesSettingsWithUser(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var allSettings = await ServiceProvider.GetService<CustomWorkTimeSettingsService>().GetAllSettingsAsync(cancellationToken).ConfigureAwait(false);

        // All settings are fetched and filtered by owner, so settings owned by other users are
        // left untouched.
        var customWorkTimeSettings = allSettings.Where(a => a.OwnerId == userId);

        foreach (var customWorkTimeSetting in customWorkTimeSettings)
        {
            // Each setting is deleted through a search key made of its name and owner id.
            var deletableSetting = new CustomWorkTimeSettingsSearchSetting(customWorkTimeSetting.Name, customWorkTimeSetting.OwnerId);
            await ServiceProvider.GetService<CustomWorkTimeSettingsService>().DeleteSettingAsync(deletableSetting, userId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var allTimelines = await ServiceProvider.GetService<TimelineManager>().GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // This uses the same pattern as the custom work time settings: fetch all timelines, keep
        // those owned by the user, and delete each by name plus owner id.
        var timelinesOwnedByUser = allTimelines.Where(a => a.OwnerId == userId);
        foreach (var timeline in timelinesOwnedByUser)
        {
            var tlSearchSetting = new TimelineSearchSetting(timeline.Name, timeline.OwnerId);
            await ServiceProvider.GetService<TimelineManager>().DeleteTimelineAsync(tlSearchSetting, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        // Only users with Active status count toward the limit.
        var usersStatus = (await ServerUserRepository.GetAllUsersWithStatusAsync(cancellationToken).ConfigureAwait(false)).Count(v => v.Status == UserStatus.Active);
        var maxUsers = await ServiceProvider.GetService<IServerLicenseManager>().GetMaxNumberOfUsersAsync(cancellationToken).ConfigureAwait(false);

        // A strict comparison, so true means there is room for one more user. For example, 9
        // active users with a maximum of 10 gives true, and 10 active users gives false.
        return maxUsers > usersStatus;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // The builder gets only the current user id, so there is no admin shortcut and no role
        // lookup here. The method awaits nothing and runs synchronously.
        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(currentUserId, ServiceProvider);

        // ToDictionary throws if two users share the same UserId.
        return users.ToDictionary(u => u.UserId, u => usersOperatinBuilder.GetAllowedOperations(u));
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        // An admin current user is allowed every operation without loading any roles.
        var isCurrentUserAdmin = await SecurityRepository.IsAdminAsync(currentUserId, cancellationToken).ConfigureAwait(false);

        if (isCurrentUserAdmin)
        {
            return true;
        }

        // These are the roles of the target user, not of the current user.
        var roles = await ServerUserRepository.GetUserRolesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(user, currentUserId, roles, ServiceProvider);

        return usersOperationBuilder.CheckOperation(serverUserOperation);
    }
}
