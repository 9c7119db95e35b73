/*
 * Server security backed by Windows accounts, restricted to Windows by the platform attribute.
 * AddAdministratorAsync resolves the account: the current process identity when no username is
 * given, otherwise a lookup by login name. It then runs CreateWindowsUserAdministratorAsync inside
 * a scoped task that supplies the user service and the role database. That method gets or creates
 * the server user, moves it from the no-UI permissions role into the administrator role, and
 * reports progress on the console.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.SecurityTypes;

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

	public async Task<AddAdministratorResult> AddAdministratorAsync(string? username, string? password,
		CancellationToken cancellationToken)
	{
		WindowsUser windowsUser;
		// A null or empty username selects the identity running the server process.
		if (string.IsNullOrEmpty(username))
		{
			ConsoleWriter.Info($"Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
			windowsUser = WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
		}
		else
		{
			ConsoleWriter.Info($"Setting user {username} as server administrator.");
			// An unknown login name ends here with NotFound, before any scoped task or database
			// work starts.
			var u = _windowsUserFinder.Find(username!);
			if (u == null)
			{
				ConsoleWriter.Info($"Login name {username} not found.");
				return AddAdministratorResult.NotFound;
			}

			ConsoleWriter.Info($"Login name {username} found.");
			windowsUser = u;
		}

		using (Profiler.Task("AddAdministrator (WindowsUser)"))
		{
			// Starts as Created and is overwritten inside the lambda, so once ExecuteAsync
			// completes it holds whatever the scoped call returned.
			var result = AddAdministratorResult.Created;
			await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoleDatabase>(async (userService, serverRoleDatabase) =>
			{
				result = await CreateWindowsUserAdministratorAsync(windowsUser, userService, serverRoleDatabase, cancellationToken)
					.ConfigureAwait(false);
			}, cancellationToken);
			return result;
		}
	}

	private async Task<AddAdministratorResult> CreateWindowsUserAdministratorAsync(WindowsUser? windowsUser, IUserService userService, ServerRoleDatabase serverRoleDatabase,
		CancellationToken cancellationToken)
	{
		var resourceRoleKey = new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
		// Only a null user reaches this branch. If any administrator already exists it returns
		// NotFound and changes nothing; otherwise the current process identity becomes the
		// administrator.
		if (windowsUser == null)
		{
			var existingAdmins = await serverRoleDatabase.GetServerRoleMembersAsync(resourceRoleKey, cancellationToken).ConfigureAwait(false);
			if (existingAdmins.Any())
				return AddAdministratorResult.NotFound;

			ConsoleWriter.Info($"Admin does not exist. Setting current user ({WindowsIdentity.GetCurrent().Name}) as server administrator.");
			windowsUser =  WindowsUser.Create(WindowsIdentity.GetCurrent(), _windowsUserFinder.GetDisplayNameAsync);
		}

		ConsoleWriter.Info("Checking if user already exists...");
		var getOrCreateResult = await userService.GetOrCreateUserAsync(windowsUser!, cancellationToken).ConfigureAwait(false);

		ConsoleWriter.Info(getOrCreateResult.ExistingUserFound ? "User found." : "User created.");
		// The user is removed from the no-UI permissions role before the administrator membership
		// is added, so of these two roles the user ends up holding only the administrator role.
		await serverRoleDatabase.RemoveMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.NoUiPermissions.ServerRoleId), cancellationToken, getOrCreateResult.ServerUser.UserId).ConfigureAwait(false);
		await serverRoleDatabase.AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), cancellationToken, getOrCreateResult.ServerUser.UserId).ConfigureAwait(false);
		ConsoleWriter.Success($"User {getOrCreateResult.ServerUser.Username} successfully set as server administrator.");
		// The warning applies only to users created by this call, not to existing users that are
		// already archived.
		if (!getOrCreateResult.ExistingUserFound && getOrCreateResult.ServerUser.ActiveStatus == (int)ServerUserStatus.Archived)
		{
			ConsoleWriter.Warning("User was created as archived, because all available licenses are already in use. User can log in and administer settings, but can’t send data from ManicTime trackers to ManicTime server.");
		}
		return AddAdministratorResult.Created;
	}
}
