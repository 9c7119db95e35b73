/*
 * Maps login sources to stored server users, creating a record the first time an identity is seen
 * and otherwise keeping the stored username in line with the source. GetOrCreateUsersAsync sends
 * each source in turn through GetOrCreateUserAsyncImpl, which holds a lock keyed by user type and
 * key around both the lookup and the save. New users are checked against the license user cap and
 * saved archived once the cap is reached. LockUserAsync separately applies a secret-based lock to
 * an existing stored user.
 */
using Oblatix.ManicTime.Server.Invitations;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Sessions;
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task<GetOrCreateUserResult> GetOrCreateUserAsyncImpl(
            IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
            // The lock stays held until the method returns, so two calls for the same identity
            // cannot both miss the lookup and both insert.
            using var userLock = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one record matches the type and key.
            var user = users.SingleOrDefault();

            if (user == null)
            {
                // Create user

                if (userSource.GetType() == typeof(ManicTimeUser))
                {
                    // The check compares exact types, so a ManicTimeUser source is never created
                    // here and a missing one fails, while any other source type gets a new record.
                    throw new UserNotFoundException();
                }

                using var __ = Profiler.Task("CreateUser");
                // Details are fetched, with a 10-second limit, only when a user is being created.
                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                var userName = userSource.Username == null ? "" : userSource.Username;
                var name = userDetails.Name == null ? "" : userDetails.Name;

                user = Shared.Users.ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userName, name);

                // For example, with MaxUserCount 5 and 5 unarchived users, 5 < 5 is false, so the
                // new user is archived but still saved and returned.
                var isBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                if (!isBelowLimit)
                {
                    user = user.Archive();
                }

                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                // The flag is false for a newly created user and true on the existing-user path
                // below.
                return new GetOrCreateUserResult(user, false);
            }
            else if (user.Username != (userSource.Username == null ? "" : userSource.Username))
            {
                // Misalignment between what we have in our DB, and what's coming from the login provider. update the cache and database.
                user = await _userDatabase
                    .SaveAsync(user.Update(userSource.Username == null ? "" : userSource.Username, user.Name, user.UserKey), cancellationToken)
                    .ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(user, true);
        }


        public async Task<ServerUser> GetOrCreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            return (await GetOrCreateUsersAsync(new[] { user }, cancellationToken)).Single();
        }

        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");
            var result = new List<ServerUser>();

            // Sources are handled one after another.
            foreach (var userSource in userSources)
            {
                var getOrCreateUserResult = await GetOrCreateUserAsyncImpl(userSource, cancellationToken).ConfigureAwait(false);
                result.Add(getOrCreateUserResult.ServerUser);
            }

            return result.ToArray();
        }
        // Return true if a new user can be created without violating the license
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
        {
            var license = _licenseReader.ReadLicense();
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            // Archived users are not counted, and with no license the limit falls back to 1.
            return serverUsers.Count() < (license?.Limits.MaxUserCount ?? 1);
        }

        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.LockUserAsync");
            // The cast throws for any source that is not a ManicTimeUser.
            var manicTimeUser = (ManicTimeUser)user;
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
            {
                throw new ArgumentException("LockUser arguments are missing.");
            }

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            var dbUser = users.SingleOrDefault();

            if (dbUser == null)
            {
                // Callers receive null rather than an exception when no stored user matches.
                return null;
            }

            var userLock = dbUser.Lock(manicTimeUser.LockSecret.AsBytes());

            // Lock only produces the changed user, so saving is what persists it.
            var savedServerUser = await _userDatabase.SaveAsync(userLock, cancellationToken).ConfigureAwait(false);
            return savedServerUser;
        }


    }
}
