/*
 * Makes a Windows account a server administrator. AddAdministratorAsync picks the account: the
 * current process identity when no username is given, otherwise a name lookup that returns
 * NotFound when nothing matches. The chosen user is then handled inside a scoped task that
 * supplies IUserService and ServerRoleDatabase. There, the user is fetched or created, taken out
 * of the NoUiPermissions server role and added to the Administrator role, with a console warning
 * when a newly created user comes back Locked.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Security.SecurityTypes
{
    /// <summary>
    /// The attribute is needed because the class calls WindowsIdentity, which exists only on
    /// Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsSecurity : ISecurityService
    {
        private readonly IScopedTaskRunner _scopedTaskRunner;
        private readonly IWindowsUserFinder _windowsUserFinder;

        public WindowsSecurity(IScopedTaskRunner scopedTaskRunner, IWindowsUserFinder windowsUserFinder)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _windowsUserFinder = windowsUserFinder;
        }

        public async Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, CancellationToken cancellationToken)
        {
            WindowsUser user;
            // A null or empty username selects the identity the server process runs under, not a
            // looked-up account.
            if (string.IsNullOrEmpty(username))
            {
                ConsoleWriter.Info($"Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
                user = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
            }
            else
            {
                ConsoleWriter.Info($"Setting user {username} as server administrator.");
                user = _windowsUserFinder.Find(username);
                // A failed lookup returns before any scope is opened or any database is touched.
                if (user == null)
                {
                    ConsoleWriter.Info($"Login name {username} not found.");
                    return AddAdministratorResult.NotFound;
                }
                ConsoleWriter.Info($"Login name {username} found.");
            }
            using (Profiler.Task("AddAdministrator (WindowsUser)"))
            {
                // The lambda passed to ExecuteAsync writes the real outcome into this local, which
                // is read only after the awaited call completes.
                AddAdministratorResult result = AddAdministratorResult.Created;
                await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(async (userService, serverRoleDatabase) =>
                {
                    result = await CreateWindowsUserAdministratorAsync(user, userService, serverRoleDatabase, cancellationToken);
                }, cancellationToken);
                return result;
            }
        }

        private async Task<AddAdministratorResult> CreateWindowsUserAdministratorAsync(WindowsUser windowsUser, IUserService userService, ServerRoleDatabase serverRoleDatabase, CancellationToken cancellationToken)
        {
            var resourceRoleKey = new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
            // A null user is accepted only while the Administrator role has no members; in that
            // case the current process identity becomes the first administrator.
            if (windowsUser == null)
            {
                var members = await serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken).ConfigureAwait(false);
                if (members.Any())
                {
                    // if admin does exist active directory user is required
                    return AddAdministratorResult.NotFound;
                }
                ConsoleWriter.Info($"Admin does not exist. Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
                windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
            }
            ConsoleWriter.Info("Checking if user already exists...");
            var result = await userService.GetOrCreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false);
            ConsoleWriter.Info(result.ExistingUserFound ? "User found." : "User created.");
            // The user id is removed from NoUiPermissions before it is added to Administrator,
            // both on ResourceKey.Server, so the account does not end up holding both roles.
            await serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId), cancellationToken, result.ServerUser.UserId).ConfigureAwait(false);
            await serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), cancellationToken, result.ServerUser.UserId).ConfigureAwait(false);
            ConsoleWriter.Success($"User {result.ServerUser.Username} successfully set as server administrator.");
            // The warning applies only to users created by this call; an existing user that is
            // Locked produces no warning.
            if (!result.ExistingUserFound && result.ServerUser.ActiveStatus == UserActiveStatus.Locked)
            {
                ConsoleWriter.Warning("User was created as archived, because all available licenses are already in use. User can log in and administer settings, but can’t send data from ManicTime trackers to ManicTime server.");
            }

            // Every path that gets past the null-user check returns Created, whether the user was
            // found or newly created.
            return AddAdministratorResult.Created;
        }
    }
}
