/*
 * Resets a user's password and renames non-Windows users whose usernames collide when case is
 * ignored. Both reset methods check their inputs, look the user up by user type and key, hash the
 * new password, pass the token and cookie secret through Hide, save the changed user and return
 * the saved result. A missing user gives null. The soft reset also requires the stored reset
 * secret, after UnHide, to equal the supplied one. The rename pass loads every user, groups them
 * by username, keeps one user per group and saves the others under an "_old" name.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Server.Model;
using Oblatix.ManicTime.Server.Roles;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Immutable;
using System.DirectoryServices.AccountManagement;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> ResetPasswordAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();

            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            // SingleOrDefault gives null when the query matches nobody and throws when it matches
            // more than one user.
            var user = users.SingleOrDefault();

            // A missing user, a user with no stored reset secret and a wrong secret all give the
            // same null result, so a caller cannot tell them apart.
            if (user?.PasswordResetSecret == null ||
                user.PasswordResetSecret.UnHide() != manicTimeUser.PasswordResetSecret)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = manicTimeUser.Token.Hide();
            var cookieSecret = manicTimeUser.CookieSecret.Hide();

            // ResetPassword returns a changed user rather than a saved one, so nothing is stored
            // until SaveAsync below runs.
            var changedUser = user.ResetPassword(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(changedUser, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as ResetPasswordAsync, but with no reset-secret check: only the password,
        /// token and cookie secret are required, and the user only has to exist.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();

            if (string.IsNullOrEmpty(manicTimeUser.Password) ||
                string.IsNullOrEmpty(manicTimeUser.Token) ||
                string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            var user = users.SingleOrDefault();

            if (user == null)
            {
                return null;
            }

            var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = manicTimeUser.Token.Hide();
            var cookieSecret = manicTimeUser.CookieSecret.Hide();

            var changedUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);
            return await _userDatabase.SaveAsync(changedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();

            var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

            // Windows users are filtered out first, so they are never renamed. For example, "Ann",
            // "ann" and "ANN" form one group of three, keyed by the first username seen. Groups
            // with one member are dropped.
            var groupsWithMultipleUsers =
                users
                .Where(arg => arg.UserType != UserType.Windows)
                .GroupBy(user => user.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(grouping => grouping.Key, grouping => grouping.ToArray())
                .Where(keyAndValue => keyAndValue.Value.Length > 1);

            foreach (var keyAndValue in groupsWithMultipleUsers)
            {
                // The Windows account lookup only runs when the authentication type is "Windows";
                // otherwise the kept user is always the group's first member.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(keyAndValue.Key)
                    : null;

                // The kept user is the one belonging to the found Windows account, falling back to
                // the first member. This throws if more than one member belongs to that account.
                var activeUser = windowsUser != null
                    ? keyAndValue.Value.SingleOrDefault(user => user.BelongsTo(windowsUser)) ?? keyAndValue.Value[0]
                    : keyAndValue.Value[0];

                var i = 0;
                foreach (var otherUser in keyAndValue.Value.Where(user => user != activeUser))
                {
                    // The counter makes the names distinct: with three duplicates of "ann", the
                    // two others become "ann_old" and "ann_old1".
                    var newUsername = otherUser.Username + "_old" + (i == 0 ? "" : i.ToString());
                    await _userDatabase
                        .SaveAsync(otherUser.Update(newUsername, otherUser.DisplayName, otherUser.UserKey), cancellationToken)
                        .ConfigureAwait(false);

                    ApplicationLog.WriteInfo($"User with id {otherUser.UserId} renamed from {otherUser.Username} to {newUsername}.");

                    i += 1;
                }
            }
        }
    }
}
