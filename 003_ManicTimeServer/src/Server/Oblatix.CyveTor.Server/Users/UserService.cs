/*
 * Manages users in the user database: changing a user's email, creating a user, deactivating a
 * user and checking whether an operation on a user is permitted. Each public method loads or
 * builds a ServerUser, applies one of its methods (Update, Archive, Deactivate) and stores the
 * returned value with SaveAsync. Creating a user and checking permissions both depend on whether
 * the user count is below the license limit, so that count decides whether new users start
 * archived and which operations are allowed.
 */
using System.Linq.Expressions;
using Oblatix.ManicTime.Server.Areas.Web.Resources.Users;
using Oblatix.ManicTime.Server.Domain;
using Oblatix.ManicTime.Server.Emails.Templates;
using Oblatix.ManicTime.Server.Groups;
using Oblatix.ManicTime.Server.Services;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Settings.Entities;
using Oblatix.ManicTime.Server.System.Login;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http.Errors;
using Oblatix.ManicTime.Shared.Models;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Extensions;

namespace Oblatix.ManicTime.Server.Users;

using Shared.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ChangeUserEmailAsync"))
        {
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when no user has this id and throws if the query returns
            // more than one.
            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }

            // Users of any other type are reported as not found, so only "ManicTime" users can
            // change their email here.
            if (serverUser.UserType != "ManicTime")
            {
                throw new UserNotFoundException();
            }

            // The new email is passed as both the first and third argument of Update, and the
            // current name is kept. ResetPasswordHard then gets the stored password and two newly
            // generated Base64 tokens. The saved result is not returned to the caller.
            await _userDatabase.SaveAsync(serverUser.Update(email, serverUser.Name, email).ResetPasswordHard(serverUser.Password, _tokenGenerator.Generate().Base64Encoded(), _tokenGenerator.Generate().Base64Encoded()), CancellationToken.None);
            _logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
        }
    }

    /// <summary>
    /// Builds the allowed operations for the target user from the authentication type, the acting
    /// user's id and whether the license has room. It returns true only if the requested operation
    /// is in that set, and it does not throw.
    /// </summary>
    private async Task<bool> RequirePermissionAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var allowedOperations = new UsersAllowedOperationsBuilder(
                                                                  new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit))
                               .GetAllowedOperations(user);
        return allowedOperations.Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.CreateUserAsync"))
        {
            // The cast throws InvalidCastException for any other IUserSource implementation.
            var manicTimeUser = (ManicTimeUser)user;
            // Rejects an empty lock secret, an empty username or an email that fails validation,
            // all before anything is saved.
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
                (string.IsNullOrEmpty(manicTimeUser.Username) || !manicTimeUser.ValidateEmail()))
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }

            var lockedSecret  = manicTimeUser.LockSecret.Base64Encoded();

            ServerUser newUser = ServerUser.CreateNew("ManicTime", manicTimeUser.UserKey, manicTimeUser.Username, manicTimeUser.DisplayName, null, null, null, lockedSecret, 1);

            //Check license

            if (!(await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)))
            {
                newUser = newUser.Archive();
            }

            return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The lookup uses type and key, not the id, so the ServerUser passed in only needs those
        // two values set.
        var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        var existingUser = serverUsers.SingleOrDefault();

        if (existingUser == null)
        {
            // A missing user gives null instead of an exception, unlike ChangeUserEmailAsync.
            return null;
        }

        return await _userDatabase.SaveAsync(existingUser.Deactivate(), cancellationToken).ConfigureAwait(false);
    }
}
