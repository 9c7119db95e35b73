/*
 * Deletes a server user and everything tied to them, one awaited step at a time, so an exception
 * stops all later steps. Inside a user-context scope it removes timelines, server roles, leaves,
 * notifications and annual leaves, plus tenant leave types and tag combination lists when
 * multitenancy is on. After the scope closes it drops the user from teams and deletes custom
 * work-time settings, screenshots and user-scoped app settings. The user record goes last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveTypes;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Notifications;
using Oblatix.ManicTime.Server.LeaveOfAbsence.TagCombinationLists;
using Oblatix.ManicTime.Server.MultiTenancy;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users {
	public partial class UserService : IUserService {
		public async Task DeleteAllAsync(ServerUser user, CancellationToken cancellationToken) {
			using var p = Profiler.Task("UserService.RemoveAllUserReferences");

			// The context uses AuthorizationToken.NotSet with settings scopes built from the
			// user's id.
			var userContext = new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId));
			using (var scope = _userContextScopeFactory.Create(userContext)) {

				// clearing various references to the given account

				await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

				await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

				await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

				await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

				var annualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

				// GetAllAsync has no user filter, so matching on UserId happens in memory.
				var annualLeavesToDelete = annualLeaves.Where(annualLeave => annualLeave.UserId == user.UserId).ToArray();

				foreach (var annualLeave in annualLeavesToDelete) {
					// Each delete gets CancellationToken.None, so the token passed in does not
					// cancel these deletes.
					await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
				}
				if (_multitenancySettings.Enabled) {
					// These two calls take no user or tenant id and run while the user-context
					// scope is open.
					await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
					await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
				}
			}

			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			foreach (var team in teams) {
				// Only teams that list the user are re-saved. Teams without them are left
				// untouched.
				if (!team.Members.Any(x => x.UserId == user.UserId)) continue;
				await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
			}

			await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
			await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

			// The updater covers only the "User" scope keyed by this user's id. Every root key is
			// deleted and then committed in one call.
			using (var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken).ConfigureAwait(false)) {
				foreach (var userSettingsKey in globalAppSettingsUpdater.GetAllRootKeys()) {
					globalAppSettingsUpdater.Delete(userSettingsKey);
				}
				await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}

			// removing user from database
			await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
		}
	}
}
