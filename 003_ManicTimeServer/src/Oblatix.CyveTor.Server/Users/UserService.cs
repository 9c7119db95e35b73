/*
 * Manages server user records: it finds or creates users, creates local accounts within the
 * licensed seat count, deletes users together with their dependent data, toggles the verification
 * timestamp on company Windows accounts, resets local passwords and copies names from Active
 * Directory. Most operations on a single user take the keyed `_getOrCreateUserLock` using the
 * source's lock key, so a lookup, a creation and a password change for the same user cannot
 * interleave. Get-or-create tries a remote lookup, then a local one, and only then creates a user.
 * Validation failures on creation are raised as `ApiException` with status 406.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using Autofac;
using System.DirectoryServices;
using Oblatix.ManicTime.Server.BackgroundProcessing;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Models.LeaveOfAbsence;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.User;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Claim = System.Security.Claims.Claim;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// A constant, so callers that check this flag always find user editing allowed.
        /// </summary>
        public bool CanEditUsers => true;

        /// <summary>
        /// Shared by every method that takes a lock key. Calls with equal keys wait for each other.
        /// The lock is held around the whole lookup-and-create sequence, not around single database
        /// calls.
        /// </summary>
        private readonly AsyncLockWithKey _getOrCreateUserLock = new(perThread: true);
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
            // Resolved once here, not injected directly. `GetRequiredService` throws if
            // `LicenseReader` is not registered, so construction fails instead of the later
            // license check.
            _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        }

        /// <summary>
        /// Deletion is soft for the user row, which is only marked deleted for all sources. Leaves,
        /// tag combinations, roles, the user's timeline and team memberships are removed in that
        /// order. An unknown id, or an attempt that would leave no active user, returns silently
        /// with nothing changed.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            var user = await _userDatabase.FindUserAsync(userId, false, cancellationToken);

            if (user == null)
            {
                return;
            }

            // The count includes the user being deleted when it is active. With 2 active users the
            // delete proceeds, but with 1 it stops, so the last active user survives.
            int countUsers = await this._userDatabase.CountActiveUsersAsync(cancellationToken);

            if (countUsers <= 1)
            {
                return;
            }

            await _leaveService.DeleteForUserAsync(user.Id, cancellationToken);
            await _tagCombinationListDatabase.DeleteForUserAsync(user.Id, cancellationToken);
            await _userDatabase.MarkUserAsDeletedForAllSourcesAsync(user.Id, cancellationToken);
            await _userDatabase.DeleteUserRolesAsync(user.Id, cancellationToken);

            await this._timelineService.DeleteTimelineAsync(new TimelineIdentifier(TimelineType.User, user.Id), cancellationToken);

            await _userDatabase.DeleteTeamUsersAsync(userId, cancellationToken);
        }

        /// <summary>
        /// Takes the per-user lock for each deleted user in turn and releases it before moving to
        /// the next one. This way the reference cleanup cannot run at the same moment as a
        /// get-or-create for that key.
        /// </summary>
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetDeletedUsersAsync(cancellationToken);

            foreach (var user in users)
            {
                var lockKey = user.GetLockKey();
                using (await _getOrCreateUserLock.LockAsync(lockKey, cancellationToken))
                {
                    await _userDatabase.RemoveDeletedUserReferencesAsync(user.Id, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Only the in-memory objects passed in are changed and nothing is written to the database,
        /// so the caller must save them. The method contains no await, so it completes
        /// synchronously.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
        {
            _logger.DebugStarted();

            foreach (var user in users)
            {
                // Users with no matching Windows entry keep their current values. When an entry is
                // found, all four fields are overwritten with whatever the directory returns.
                var entry = _windowsUserFinder.GetWindowsUser(user.GetInternalIdentifier());
                if (entry != null)
                {
                    user.FirstName = entry.GivenName;
                    user.LastName = entry.Surname;
                    user.Email = entry.Mail;
                    user.PhoneNumber = entry.HomePhone;
                }
            }

            _logger.DebugEnded();
        }

        /// <summary>
        /// For each user the database reports as a duplicate, the account is looked up in the
        /// directory by SAM account name. When found, the user is renamed to the principal's
        /// `Name`, and records with that id are merged only if the rename returned a result.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            this._logger.LogDebug($"{nameof(this.RenameDuplicateUsernamesAsync)} started.");

            var duplicateUsersList = await this._userDatabase.ListDuplicateUsersAsync(cancellationToken);

            foreach (var user in duplicateUsersList)
            {
                // Identifiers of three characters or fewer are skipped because the slice below
                // drops the first three characters. A length of 2 would throw, and a length of 3
                // would search for an empty name.
                if (user.UserIdentifier == null || user.UserIdentifier.Length <= 3)
                {
                    continue;
                }

                // For example, "ABCjdoe" becomes "jdoe".
                var userIdentifier = user.UserIdentifier[3..];

                // The context and searcher are created and disposed once per loop iteration,
                // because the `using` declarations are scoped to the loop body.
                using var context = this._userContextScopeFactory.CreateContext();
                using var searcher = new PrincipalSearcher
                {
                    QueryFilter = new UserPrincipal(context)
                    {
                        SamAccountName = userIdentifier
                    }
                };

                // Only the first match is used. When nothing is found, or the match has no `Name`,
                // the user is left unchanged.
                var result = searcher.FindAll().FirstOrDefault();
                if (result?.Name != null)
                {
                    var isRenamed = await this._userDatabase.RenameUserAsync(user, result.Name, cancellationToken) != null;

                    if (isRenamed)
                        await this._userDatabase.MergeUsersForIdAsync(user.Id, result.Name, cancellationToken);
                }
            }
            this._logger.LogDebug($"{nameof(this.RenameDuplicateUsernamesAsync)} ended.");
        }

        /// <summary>
        /// Sources are resolved one after another, each under its own lock. Failed results are
        /// dropped without error. `Distinct` removes repeats when several sources resolve to equal
        /// users and keeps the first occurrence's order.
        /// </summary>
        public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            var users = new List<ServerUser>();
            foreach (var item in userSources)
            {
                var result = await this.GetOrCreateUserAsync(item, cancellationToken);
                if (result.IsSuccess)
                {
                    users.Add(result.ServerUser);
                }
            }
            return users.Distinct().ToArray();
        }

        /// <summary>
        /// The lock covers all three attempts. Without it, two concurrent calls for the same source
        /// could both miss the lookups and both create a user. The first non-null result wins, and
        /// creation is reached only when both lookups return null.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = await this._getOrCreateUserLock.LockAsync(userSource.GetLockKey(), cancellationToken);

            return await this.GetUserRemoteAsync(userSource, cancellationToken)
                ?? await this.GetUserLocalAsync(userSource, cancellationToken)
                ?? this.TryCreateUser(userSource, cancellationToken);
        }

        /// <summary>
        /// Waits on the same key, so a read issued during a get-or-create for that user sees the
        /// finished result.
        /// </summary>
        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using var _ = await this._getOrCreateUserLock.LockAsync(userSource.GetLockKey(), cancellationToken);

            return await this.GetUserLocalAsync(userSource, cancellationToken);
        }

        /// <summary>
        /// The license is checked before the password, so at most one failure message is produced.
        /// For example, with a limit of 10 and 10 existing users the call is refused, while with 9
        /// it proceeds.
        /// </summary>
        public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            const int passwordMinLength = 5;
            UserValidation? validation = null;
            using var _ = await _getOrCreateUserLock.LockAsync(user.GetLockKey(), cancellationToken);

            var usersLicense = _licenseReader.GetMaxAllowedUsers();
            var totalUsers = await _userDatabase.CountUsersAsync(cancellationToken);
            if (usersLicense <= totalUsers)
                validation = new UserValidation(false, "You are out of available users per your license, contact your system administrator.");
            else if (user.Password == null || user.Password.PasswordValue == null || user.Password.PasswordValue.Length < passwordMinLength)
                validation = new UserValidation(false, $"Please enter password longer than {passwordMinLength} characters");

            // `validation` is still null here only when both checks above passed.
            if (validation is null or { Success: true })
            {
                user.CreatedTime = ServerTimeConverter.UtcNow;
                // Public holidays are switched off only for sources that were already local. The
                // next line then makes every created user local, whatever source type it had.
                if (user is { SourceType: SourceType.Local, IsPublicHolidaysEnabled: true })
                {
                    user.IsPublicHolidaysEnabled = false;
                }
                user.SourceType = SourceType.Local;

                await this._userDatabase.InsertUserAsync(user, cancellationToken);
                this._logger.LogInformation($"User {user.UserIdentifier} has been inserted in the database.");
                // This validation runs after the insert. If it fails, the exception below is
                // thrown and this method leaves the inserted row in place.
                validation = await this.ValidateUserAfterLockAsync(user, cancellationToken);
            }

            if (validation is { Success: false })
            {
                throw new ApiException(StatusCodes.Status406NotAcceptable, validation.Message);
            }

            return user;
        }

        /// <summary>
        /// No lock is taken. Only company Windows users with a `VerifiedAt` value are changed and
        /// saved. Any other user, or null when nothing is found, is returned unchanged.
        /// </summary>
        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var serverUserLock = await this.GetUserLocalAsync(user, cancellationToken);

            if (serverUserLock is { SourceType: SourceType.CompanyWindows, VerifiedAt: { } })
            {
                serverUserLock.VerifiedAt = null;

                await _userDatabase.UpdateUserAsync(serverUserLock, cancellationToken);
            }

            return serverUserLock;
        }

        /// <summary>
        /// Sets the timestamp only when it is currently null, so locking an already locked user
        /// keeps the original time. `DateTime.Now` is local time, whereas creation uses
        /// `ServerTimeConverter.UtcNow`.
        /// </summary>
        public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            var serverUserLock = await this.GetUserLocalAsync(user, cancellationToken);

            if (serverUserLock is { SourceType: SourceType.CompanyWindows, VerifiedAt: null })
            {
                serverUserLock.VerifiedAt = DateTime.Now;

                await _userDatabase.UpdateUserAsync(serverUserLock, cancellationToken);
            }

            return serverUserLock;
        }

        /// <summary>
        /// Applies only to enabled local users that already have a password. A 15-character token
        /// is generated and only its hash is stored on the user, with a forced web password change.
        /// The record is saved only when validation succeeds, but the returned user carries the
        /// in-memory changes either way.
        /// </summary>
        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = await _getOrCreateUserLock.LockAsync(manicTimeUser.GetLockKey(), cancellationToken);

            var user = await _userDatabase.FindUserAsync(manicTimeUser, false, cancellationToken);

            if (user is { SourceType: SourceType.Local, IsEnabled: true, Password: { } })
            {
                var password = _tokenGenerator.Gen(15);
                _logger.LogInformation($"New password generated for user {user.UserIdentifier}");

                user.Password = _passwordHasher.Get(password);
                user.IsWebPasswordChangeRequired = true;

                var validation = await this.ValidateUserAfterLockAsync(user, cancellationToken);

                if (validation.Success)
                {
                    await this._userDatabase.ResetLocalUserPasswordAsync(user, cancellationToken);

                    this._logger.LogInformation($"User {user.UserIdentifier} password is updated for the database.");
                }
            }

            return user;
        }

        /// <summary>
        /// Works like `ForgetPasswordAsync` but clears the password instead of replacing it. A user
        /// reset this way no longer matches the `Password: { }` condition, so later calls to either
        /// method leave that user untouched.
        /// </summary>
        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = await _getOrCreateUserLock.LockAsync(manicTimeUser.GetLockKey(), cancellationToken);

            var user = await _userDatabase.FindUserAsync(manicTimeUser, false, cancellationToken);

            if (user is { SourceType: SourceType.Local, IsEnabled: true, Password: { } })
            {
                user.Password = null;
                user.IsWebPasswordChangeRequired = true;

                var validation = await this.ValidateUserAfterLockAsync(user, cancellationToken);

                if (validation.Success)
                {
                    await this._userDatabase.ResetLocalUserPasswordAsync(user, cancellationToken);

                    this._logger.LogInformation($"User {user.UserIdentifier} password is updated for the database.");
                }
            }

            return user;
        }
    }
}
