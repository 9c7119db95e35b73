/*
 * Computes permitted operations for users, starts a password reset and looks up one stored user.
 * Allowed operations come from a single builder per call, set up with the configured
 * authentication type, the acting user's id and whether the user count is below the license limit.
 * Password reset and lookup both query the user database by user type and key and expect at most
 * one match.
 */
using System.Security.Principal;
using Oblatix.ManicTime.Server.Services.Plugins;
using Oblatix.ManicTime.Server.Services.Web.ManicTimeWebServer;
using Oblatix.ManicTime.Server.Users.UserMappers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Environment;
using Oblatix.ManicTime.Shared.Environment.Snapshots;
using Oblatix.ManicTime.Shared.Environment.Teams;
using Oblatix.ManicTime.Shared.Environment.Users;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Rules;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        bool isUserLimitBelowLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var usersOperatinBuilder =
            new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserLimitBelowLicense));
        // Every user is run through the same builder; ToDictionary throws if two users share a
        // UserId.
        return users.ToDictionary(a=>a.UserId, usersOperatinBuilder.GetUserDetailsOperations);
    }
    
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ForgetPasswordAsync)}");

        // Both the reset secret and its date are required; a missing one is an argument error, not
        // a null result.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            manicTimeUser.PasswordResetDate is null)
        {
            throw new ArgumentException("ForgetPassword arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if more than one user matches the type and key, so a duplicate
        // surfaces as an exception.
        var user = users.SingleOrDefault();
        if (user is null)
        {
            return null;
        }

        // A user who already holds a lock secret keeps it: the call returns null and nothing is
        // saved.
        if (!string.IsNullOrEmpty(user.LockSecret))
        {
            return null;
        }

        // Only the SHA-512 hash of the reset secret is passed on, and the user object returned
        // here is what gets saved.
        var lockedUser = user.ForgetPassword(manicTimeUser.PasswordResetSecret.Sha512(), manicTimeUser.PasswordResetDate.Value);

        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetAsync)}");

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var users = await _userDatabase.GetAsync(query, cancellationToken)
            .ConfigureAwait(false);
        return users.SingleOrDefault();
    }
}
