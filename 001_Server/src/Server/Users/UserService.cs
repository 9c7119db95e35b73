/*
 * Manages server user records through the user database: lookup, creation, renaming, locking and
 * unlocking, password resets, deactivation and deletion. Both creation paths check the license
 * seat count first and save the new user as archived when the limit is reached. Deletion saves the
 * user as marked deleted, then removes timelines, roles, leave, notifications, teams, work-time
 * entries, screenshots and per-user settings, and deletes the row last. Secrets are stored
 * encrypted with EncryptionHelper and passwords are hashed. GetOrCreateUserAsync runs its lookup
 * and create under a lock keyed by user type and key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Server.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using System;
using System.Collections.Concurrent;
using System.Net.Mail;

using System.Reflection;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Licensing;

namespace Oblatix.ManicTime.Server.Users
{
    [Obfuscation(Exclude = false, ApplyToMembers = true, Feature = "control flow")]
    public class UserService : IUserService
    {
        private readonly IUserDatabase _userDatabase;
        private readonly ServerRoleDatabase _serverRoleDatabase;
        private readonly TeamDatabase _teamDatabase;
        private readonly LeaveService _leaveService;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IWindowsUserFinder _windowsUserFinder;
        private readonly ITimelineService _timelineService;
        private readonly PasswordHasher _passwordHasher;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<UserService> _logger;
        private readonly TokenGenerator _tokenGenerator;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly NotificationService _notificationService;
        private readonly TagCombinationListDatabase _tagCombinationListDatabase;
        private readonly AnnualLeaveDatabase _annualLeaveDatabase;
        private readonly LicenseReader _licenseReader;

        /// <summary>
        /// Keyed lock used only by GetOrCreateUserAsync. Callers with the same user type and key
        /// take turns, so the lookup and the create cannot interleave for the same user, while
        /// callers with different keys can run in parallel.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

        public bool CanEditUsers => true;

        public UserService(
            IUserDatabase userDatabase,
            ServerRoleDatabase serverRoleDatabase,
            TeamDatabase teamDatabase,
            LeaveService leaveService,
            LeaveTypeDatabase leaveTypeDatabase,
            IWindowsUserFinder windowsUserFinder,
            ITimelineService timelineService,
            PasswordHasher passwordHasher,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            GlobalAppSettings globalAppSettings,
            ILogger<UserService> logger,
            TokenGenerator tokenGenerator,
            IUserContextScopeFactory userContextScopeFactory,
            IMultitenancySettings multitenancySettings,
            NotificationService notificationService,
            IServiceProvider serviceProvider,
            TagCombinationListDatabase tagCombinationListDatabase,
            AnnualLeaveDatabase annualLeaveDatabase)
        {
            _userDatabase = userDatabase;
            _serverRoleDatabase = serverRoleDatabase;
            _teamDatabase = teamDatabase;
            _leaveService = leaveService;
            _leaveTypeDatabase = leaveTypeDatabase;
            _windowsUserFinder = windowsUserFinder;
            _timelineService = timelineService;
            _passwordHasher = passwordHasher;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
            _tokenGenerator = tokenGenerator;
            _userContextScopeFactory = userContextScopeFactory;
            _multitenancySettings = multitenancySettings;
            _notificationService = notificationService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _annualLeaveDatabase = annualLeaveDatabase;
            // LicenseReader is resolved from the container instead of being taken as a constructor
            // parameter. GetRequiredService throws if it is not registered, so building this
            // service fails in that case.
            _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        }

        /// <summary>
        /// Soft-deletes the user, then removes everything that refers to it. A missing or
        /// already-deleted user makes the call a no-op, so calling it twice does nothing the second
        /// time.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserIds(userId),
                    cancellationToken).ConfigureAwait(false);

                ServerUser user = users.SingleOrDefault();
                if (user == null || user.Deleted)
                    return;

                // The deleted flag is saved before the cleanup runs. If any cleanup step throws,
                // the row stays marked deleted, and RemoveAllDeletedUserReferencesAsync can pick
                // it up and run the cleanup again.
                user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Re-runs the reference cleanup for each user still marked deleted.
        /// RemoveAllUserReferencesAsync deletes the row as its last step, so a user drops out of
        /// this list once its cleanup has finished.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
            {
                // The query opts in to users marked as deleted. The loop below then skips every
                // user whose Deleted flag is not set.
                foreach (var user in await _userDatabase.GetAsync(
                        UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true },
                        cancellationToken).ConfigureAwait(false))
                {
                    if (user.Deleted)
                        await RemoveAllUserReferencesAsync(user, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Refreshes users one after another, each awaiting its own directory lookup. Each lookup
        /// is bounded by the 30-second timeout passed in UpdateNameFromActiveDirectoryAsync.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(
            IEnumerable<ServerUser> users,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
            {
                foreach (ServerUser user in users)
                    await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Finds Windows users whose usernames differ only by case, keeps one per group and renames
        /// the rest with an "_old" suffix. For example, "alice", "Alice" and "ALICE" with "Alice"
        /// kept become "alice_old", "Alice" and "ALICE_old1".
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RenameDuplicateUsernames"))
            {
                IEnumerable<ServerUser> usersToCheck = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                    .Where(x => x.UserType == "Windows");

                // Grouping ignores case, and only groups with two or more users are kept. Groups
                // with a single user need no renaming.
                IEnumerable<KeyValuePair<string, ServerUser[]>> groups = usersToCheck
                    .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.ToArray())
                    .Where(x => x.Value.Length > 1);

                foreach (var group in groups)
                {
                    // The Windows account is looked up only under Windows authentication.
                    // Otherwise it stays null and the first user in the group is kept.
                    WindowsUser currentlyAuthenticatedWindowsUser =
                        _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                            ? _windowsUserFinder.Find(group.Key)
                            : null;

                    // If the matched Windows account's key fits none of the group's users, the
                    // first user is kept as the fallback.
                    ServerUser activeUser = currentlyAuthenticatedWindowsUser != null
                        ? group.Value.SingleOrDefault(x => x.UserKey == currentlyAuthenticatedWindowsUser.UserKey)
                          ?? group.Value[0]
                        : group.Value[0];

                    var idx = 0;
                    foreach (
                        ServerUser originalUser in
                        group.Value.Where(x => x.UserId != activeUser.UserId)
                    )
                    {
                        // The first renamed user gets "_old" with no number, and later ones get
                        // "_old1", "_old2" and so on. The suffix is appended to each user's own
                        // username, so its original casing is kept.
                        string newUserName = $"{originalUser.Username}_old{(idx == 0 ? "" : idx.ToString())}";
                        await _userDatabase.SaveAsync(
                            originalUser.Update(newUserName, originalUser.DisplayName, originalUser.UserKey),
                            cancellationToken).ConfigureAwait(false);
                        ApplicationLog.WriteInfo(
                            $"User with id {originalUser.UserId} renamed from {originalUser.Username} to {newUserName}.");
                        idx++;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the sources one at a time, each under the per-key lock, and returns users in
        /// input order. An exception for any one source, such as UserNotFoundException, aborts the
        /// whole call, and nothing is returned for the sources already done.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(
            IEnumerable<IUserSource> userSources,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
            {
                var users = new List<ServerUser>();
                foreach (IUserSource user in userSources)
                    users.Add((await GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false)).ServerUser);

                return users.ToArray();
            }
        }

        /// <summary>
        /// The result's second argument is false when a new row was created and true when an
        /// existing row was found. An existing user's username is brought in line with the source
        /// on each call.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
            IUserSource userSource,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateUserAsync"))
            {
                using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
                {
                    var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                    var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

                    // SingleOrDefault throws if more than one row matches the same type and key.
                    ServerUser serverUser = users.SingleOrDefault();
                    if (serverUser == null)
                    {
                        // The exact runtime type is compared, so only sources of the class that
                        // CreateUserSource builds are refused creation here. Those accounts must
                        // already exist through CreateUserAsync.
                        if (userSource.GetType() == typeof(ManicTimeUser))
                            throw new UserNotFoundException();
                        
                        using (Profiler.Task("CreateUser"))
                        {
                            // The details lookup is given a 10-second timeout. A null Name, like a
                            // null Username, is stored as an empty string.
                            UserDetails userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                            serverUser = ServerUser.CreateNew(
                                userSource.UserType,
                                userSource.UserKey,
                                userSource.Username ?? "",
                                userDetails.Name ?? "");

                            // Counts non-archived users against the license quantity. When no seat
                            // is free, the new user is still created but saved in its archived
                            // form.
                            var isActivatedUserLimitExceeded =
                                !await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

                            if (isActivatedUserLimitExceeded)
                                serverUser = serverUser.Archive();

                            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
                            return new GetOrCreateUserResult(serverUser, false);
                        }
                    }

                    // Null usernames count as "". The comparison is case-sensitive, so a change in
                    // case alone also triggers a save; the display name and user key are kept.
                    if (serverUser.Username != (userSource.Username ?? ""))
                    {
                        serverUser = await _userDatabase.SaveAsync(
                            serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey),
                            cancellationToken).ConfigureAwait(false);
                    }

                    return new GetOrCreateUserResult(serverUser, true);
                }
            }
        }

        /// <summary>
        /// Read-only lookup with no lock and no creation. Returns null when no row matches and
        /// throws if more than one does.
        /// </summary>
        public async Task<ServerUser> GetAsync(
            IUserSource userSource,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetAsync"))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                return users.SingleOrDefault();
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for any other source type. The lock secret, the
        /// username and a valid email are all required.
        /// </summary>
        public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.CreateUserAsync"))
            {
                var manicTimeUser = (ManicTimeUser)user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Username) ||
                    !manicTimeUser.ValidateEmail())
                {
                    throw new ArgumentException("CreateUser arguments are invalid or missing.");
                }

                var encryptedLockSecret = EncryptionHelper.Encrypt(manicTimeUser.LockSecret);

                // The new account stores only the encrypted lock secret; the three nulls leave its
                // other secret fields unset. UnlockUserAsync later needs the same plain lock
                // secret to set a password.
                ServerUser serverUser = ServerUser.CreateNew(
                    "ManicTime",
                    manicTimeUser.UserKey,
                    manicTimeUser.Username,
                    manicTimeUser.DisplayName,
                    null,
                    null,
                    null,
                    encryptedLockSecret,
                    1);

                var isActivatedUserLimitExceeded =
                        !await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

                // Same seat rule as in GetOrCreateUserAsync: once the limit is reached, the
                // account is saved archived.
                if (isActivatedUserLimitExceeded)
                    serverUser = serverUser.Archive();

                var savedUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

                return savedUser;
            }
        }

        /// <summary>
        /// Sets the password, token and cookie secret for an account whose stored lock secret
        /// matches the one supplied. All four inputs are required, and null is returned when the
        /// user is missing, has no lock secret or gives the wrong one.
        /// </summary>
        public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UnlockUserAsync"))
            {
                var manicTimeUser = (ManicTimeUser)user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) ||
                    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("UnlockUser arguments are missing.");
                }

                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    CancellationToken.None).ConfigureAwait(false);

                ServerUser serverUser = users.SingleOrDefault();
                if (serverUser?.LockSecret == null)
                    return null;

                // The stored secret is decrypted and compared as an exact, case-sensitive string.
                if (EncryptionHelper.Decrypt(serverUser.LockSecret) != manicTimeUser.LockSecret)
                    return null;

                // The password is stored only as a hash, while the token and cookie secret are
                // stored encrypted so they can be decrypted later.
                var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
                var encryptedToken = EncryptionHelper.Encrypt(manicTimeUser.Token);
                var encryptedCookieSecret = EncryptionHelper.Encrypt(manicTimeUser.CookieSecret);

                ServerUser unlockedUser = serverUser.Unlock(hashedPassword, encryptedToken, encryptedCookieSecret);

                var savedUser = await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);

                return savedUser;
            }
        }

        /// <summary>
        /// Stores a new encrypted lock secret over any existing one. No existing secret is checked;
        /// null is returned only when the user does not exist.
        /// </summary>
        public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.LockUserAsync"))
            {
                var manicTimeUser = (ManicTimeUser)user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                    throw new ArgumentException("LockUser arguments are missing.");

                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken).ConfigureAwait(false);

                ServerUser serverUser = users.SingleOrDefault();
                if (serverUser == null)
                    return null;

                ServerUser lockedUser = serverUser.Lock(EncryptionHelper.Encrypt(manicTimeUser.LockSecret));

                ServerUser savedUser = await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);

                return savedUser;
            }
        }

        /// <summary>
        /// Records an encrypted reset secret and its date. Null is returned when the user is
        /// missing or still has a lock secret, so a reset cannot start on an account that has not
        /// been unlocked.
        /// </summary>
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                    manicTimeUser.PasswordResetDate == null)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken).ConfigureAwait(false);

                ServerUser user = users.SingleOrDefault();
                if (user == null)
                    return null;

                // A non-empty lock secret means UnlockUserAsync has not yet run for this account.
                if (!string.IsNullOrEmpty(user.LockSecret))
                    return null;

                ServerUser modifiedUser = user.ForgetPassword(
                    EncryptionHelper.Encrypt(manicTimeUser.PasswordResetSecret),
                    manicTimeUser.PasswordResetDate.Value);

                ServerUser savedUser = await _userDatabase.SaveAsync(modifiedUser, cancellationToken).ConfigureAwait(false);

                return savedUser;
            }
        }

        /// <summary>
        /// Completes a reset begun by ForgetPasswordAsync. The supplied reset secret must equal the
        /// decrypted stored one, otherwise null is returned and nothing is saved.
        /// </summary>
        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ResetPasswordAsync"))
            {
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) ||
                    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("ResetPassword arguments are missing.");
                }

                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken).ConfigureAwait(false);

                ServerUser user = users.SingleOrDefault();
                if (user?.PasswordResetSecret == null)
                    return null;

                if (EncryptionHelper.Decrypt(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
                    return null;

                var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
                var encryptedToken = EncryptionHelper.Encrypt(manicTimeUser.Token);
                var encryptedCookieSecret = EncryptionHelper.Encrypt(manicTimeUser.CookieSecret);

                ServerUser modifiedUser = user.ResetPassword(hashedPassword, encryptedToken, encryptedCookieSecret);

                var savedUser = await _userDatabase.SaveAsync(modifiedUser, cancellationToken).ConfigureAwait(false);

                return savedUser;
            }
        }

        /// <summary>
        /// Replaces the password, token and cookie secret without comparing any stored secret. Any
        /// user found by type and key is reset, and null is returned only when none is found.
        /// </summary>
        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ResetPasswordHardAsync"))
            {
                if (string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) ||
                    string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("ResetPasswordHard arguments are missing.");
                }

                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken).ConfigureAwait(false);

                ServerUser user = users.SingleOrDefault();
                if (user == null)
                    return null;

                var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
                var encryptedToken = EncryptionHelper.Encrypt(manicTimeUser.Token);
                var encryptedCookieSecret = EncryptionHelper.Encrypt(manicTimeUser.CookieSecret);

                ServerUser modifiedUser = user.ResetPasswordHard(hashedPassword, encryptedToken, encryptedCookieSecret);

                var savedUser = await _userDatabase.SaveAsync(modifiedUser, cancellationToken).ConfigureAwait(false);

                return savedUser;
            }
        }

        /// <summary>
        /// Makes the email both the username and the user key. The password hash is kept, while the
        /// token and cookie secret are replaced with freshly generated, encrypted values.
        /// </summary>
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ChangeUserEmailAsync"))
            {
                ServerUser[] users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserIds(userId),
                    cancellationToken).ConfigureAwait(false);

                var user = users.SingleOrDefault();
                // A missing id gives NotFoundException, while an existing user of another type
                // gives UserNotFoundException.
                if (user == null)
                    throw new NotFoundException($"User with id {userId} could not be found.");
                if (user.UserType != "ManicTime")
                    throw new UserNotFoundException();

                await _userDatabase.SaveAsync(
                    user
                        .Update(email, user.Name, email)
                        .ResetPasswordHard(user.Password, EncryptionHelper.Encrypt(_tokenGenerator.Generate()), EncryptionHelper.Encrypt(_tokenGenerator.Generate())),
                    CancellationToken.None);

                // The `user` variable still holds the record read before the update, so the log
                // shows the previous key and username.
                _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
            }
        }

        /// <summary>
        /// Clears reset secrets that have no date or are more than one day old. For example, a
        /// reset dated 25 hours ago gives about 1.04 days and is cleared, while one 23 hours old is
        /// kept.
        /// </summary>
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
            {
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

                // Ages are measured against local DateTime.Now. A secret that is set but has no
                // date counts as expired.
                var expiredUsers = users.Where(x =>
                    x.PasswordResetSecret != null &&
                    (!x.PasswordResetDate.HasValue || DateTime.Now.Subtract(x.PasswordResetDate.Value).TotalDays > 1));

                foreach (var expiredUser in expiredUsers)
                {
                    await _userDatabase.SaveAsync(expiredUser.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stores a mail error only on a user of the account type whose lock secret is still set;
        /// any other case throws before saving.
        /// </summary>
        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetMailErrorAsync"))
            {
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserIds(userId),
                    cancellationToken).ConfigureAwait(false);

                var user = users.SingleOrDefault();
                if (user == null)
                    throw new ArgumentException($"User with id {userId} could not be found.");
                if (user.UserType != "ManicTime")
                    throw new InvalidOperationException("Invalid user type");
                if (string.IsNullOrEmpty(user.LockSecret))
                    throw new InvalidOperationException("Invalid user active status.");

                user = user.SetMailError(mailError);
                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Works only under Windows authentication. The stored UserKey is used as the security id
        /// to look up the account.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
            {
                WindowsUser windowsUser =
                    _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                        ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                        : null;
                if (windowsUser == null)
                    return;

                var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                var name = userDetails?.Name;

                // && binds tighter than ||, so a save happens when a non-null name differs from
                // the display name, or when the Windows username differs. A null name keeps the
                // current display name.
                if (name != null && user.DisplayName != name || user.Username != windowsUser.Username)
                    await _userDatabase.SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes everything tied to the user and removes the row last. If an earlier step throws,
        /// the record remains marked deleted and can be cleaned up again.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            {
                // The deleted user's own context is opened so that the calls inside the using
                // block run in that user's scope, with its settings scopes and no authorization
                // token.
                var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId));

                using (_userContextScopeFactory.Create(userContext))
                {
                    await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                    await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
                    // All annual leaves are loaded and filtered in memory by user id, then deleted
                    // one by one.
                    var allAnnualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    var userLeaves = allAnnualLeaves.Where(al => al.UserId == user.UserId).ToArray();
                    foreach (var leave in userLeaves)
                    {
                        await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
                    }
                    // With multitenancy enabled, leave types and tag-combination lists are also
                    // deleted for whole tenant, as resolved inside this user's scope.
                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
                    }
                }

                IEnumerable<Team> teams =
                    await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                // Only teams that list the user as a member are saved, each with that member
                // removed.
                foreach (Team team in teams)
                {
                    if (team.Members.Any(m => m.UserId == user.UserId))
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }

                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                // Opens an updater for the "User" scope of this id, deletes every root key in it
                // and commits, which empties all of that user's settings.
                using (IGlobalAppSettingsUpdater updater =
                    await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, cancellationToken: cancellationToken)
                        .ConfigureAwait(false))
                {
                    foreach (var rootKey in updater.GetAllRootKeys())
                        updater.Delete(rootKey);

                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Removes the user's entries from the custom work-time list. Under OpenIdConnect with
        /// multitenancy.enabled set, the default updater is used; otherwise the global-scope
        /// updater is.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var currentSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var updater = currentSettingsSnapshot.AuthenticationType() == "OpenIdConnect" && currentSettingsSnapshot.Get<bool>("multitenancy.enabled")
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            try
            {
                List<CustomWorkTimeSettings> customWorkTimeSettings = updater.GetWorkTimeCustomWorkTime();
                var customWorkTimeSettingsForUserId = customWorkTimeSettings.Where(x => x.OwnerId == userId).ToArray();

                // If the user owns no entries, nothing is committed, and the finally block still
                // disposes the updater.
                if (!customWorkTimeSettingsForUserId.Any())
                {
                    return;
                }

                customWorkTimeSettings.RemoveRange(customWorkTimeSettingsForUserId);

                updater.SetWorkTimeCustomWorkTime(customWorkTimeSettings);

                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                updater?.Dispose();
            }
        }

        /// <summary>
        /// Loads every timeline, keeps those owned by the user and deletes them one at a time with
        /// the "DeleteUser" argument.
        /// </summary>
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            IEnumerable<Timeline> timelinesFromUser =
                    (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                    .Where(x => x.OwnerId == userId);

            foreach (Timeline timeline in timelinesFromUser)
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Packs the given values into an account source without checking them. Checks happen in
        /// the methods that later receive the source.
        /// </summary>
        public IUserSource CreateUserSource(
            string username,
            string displayName = null,
            string password = null,
            string token = null,
            string cookieSecret = null,
            string lockSecret = null,
            string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }

        /// <summary>
        /// Reloads the user by type and key and deactivates the stored record rather than the
        /// instance passed in. Returns null when no row matches.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            ServerUser[] users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken).ConfigureAwait(false);

            ServerUser user = users.SingleOrDefault();
            if (user == null)
                return null;

            var deactivatedUser = user.Deactivate();

            var savedUser = await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);

            return savedUser;
        }

        /// <summary>
        /// True while non-archived users number fewer than the license quantity. With quantity 10,
        /// 9 users gives true and 10 gives false; with no license the limit is 1, so this is true
        /// only when there are no such users.
        /// </summary>
        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            License license = _licenseReader.GetCurrent();
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
            var usersCount = users.Length;

            return usersCount < (license?.Data.Quantity ?? 1);
        }

        /// <summary>
        /// Reads the authentication type and seat check once and shares one builder across all
        /// users. ToDictionary throws if two users share a UserId.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperatinBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

            return users.ToDictionary(u => u.UserId, u => usersOperatinBuilder.GetAllowedOperations(u));
        }

        /// <summary>
        /// Builds the same permission set as GetAllowedOperationsAsync for one user and reports
        /// whether it contains the requested operation.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperatinBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));

            return usersOperatinBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }
    }
}
