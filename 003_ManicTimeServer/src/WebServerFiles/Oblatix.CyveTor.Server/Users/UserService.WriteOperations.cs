/*
 * Keeps server users in line with ManicTime users and removes deleted users' data. UpdateAsync
 * looks up any stored record for the incoming id, saves the record built from both, and logs only
 * when none existed. Deletion runs DeleteUnknownUsersAsync, then DeleteUserAsync, then
 * RemoveAllUserReferencesAsync. That last step deletes the user's timelines first and then drops
 * their custom work-time entries from the global app settings. RemoveUserReferencesAsync runs the
 * same cleanup without marking the user deleted.
 */
using System.Linq;

namespace Oblatix.ManicTime.Server.Users
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using SystemInformation;
    using Timelines;
    using Shared.Profiling;
    using Shared;
    using Shared.LogSystem;
    using LogSystem;
    using Shared.AppSettings;
    using Shared.SystemInformation;
    using Shared.Users;
    using Settings;

    public partial class UserService
    {
        /// <inheritdoc />
        public async Task<ServerUser> UpdateAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UpdateAsync)))
            {
                // Null here means the user is new; more than one record with the same id makes
                // SingleOrDefault throw.
                var existingServerUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(manicTimeUser.Id), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                // The stored record, or null, goes to Create with the incoming user, and the
                // record returned by SaveAsync is what the caller gets.
                var serverUser = await _userDatabase.SaveAsync(ServerUser.Create(manicTimeUser, existingServerUser), cancellationToken).ConfigureAwait(false);

                if (existingServerUser == null)
                {
                    // User was not present and a new one was created.
                    _log.Information($"Synchronized User: {manicTimeUser.DisplayString}");
                }

                return serverUser;
            }
        }

        /// <inheritdoc />
        public async Task<int> DeleteUnknownUsersAsync(IEnumerable<ManicTimeUser> manicTimeUsers, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(DeleteUnknownUsersAsync)))
            {
                var usersDeletedCount = 0;

                // Only users stored under this database's own name are checked.
                foreach (var serverUser in await _userDatabase.GetByDatabaseName(_userDatabase.DatabaseName, cancellationToken))
                {
                    // Users already flagged Removed are skipped, and a user is deleted only if no
                    // id in manicTimeUsers matches. An empty list therefore deletes every user not
                    // yet removed. The list is scanned once per server user, so 3 users against
                    // 100 ids means up to 300 comparisons.
                    if (!serverUser.Removed && manicTimeUsers.All(m => m.Id != serverUser.Id))
                    {
                        await DeleteUserAsync(serverUser.Id, cancellationToken).ConfigureAwait(false);

                        // The count rises even when DeleteUserAsync finds the user already Deleted
                        // and does nothing, because this loop tests Removed, not Deleted.
                        usersDeletedCount++;
                    }
                }

                return usersDeletedCount;
            }
        }

        /// <inheritdoc />
        public async Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                // A missing or already deleted user is a no-op, so repeated calls do no further
                // work. The copy returned by SaveAsync is the one passed on for cleanup.
                if (user != null && !user.Deleted)
                {
                    // Delete user
                    user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

                    // Remove all user references
                    await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <inheritdoc />
        public async Task RemoveUserReferencesAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(RemoveUserReferencesAsync)))
            {
                // Cleanup runs whether or not the user is marked Deleted, and the user record
                // itself is left unchanged.
                var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                // Remove all user references
                if (user != null)
                {
                    await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Timelines go first, so if deleting one throws, the work-time settings are left
        /// untouched.
        /// </summary>
        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(RemoveAllUserReferencesAsync)))
            {
                await DeleteUserTimelinesAsync(user.Id, cancellationToken).ConfigureAwait(false);

                await RemoveUserCustomWorkTimesAsync(user.Id, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Remove timelines belonging to the user
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.UserId == userId);

            foreach (var timeline in timelines)
            {
                // Each owned timeline is deleted on its own, with the reason "DeleteUser".
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task RemoveUserCustomWorkTimesAsync(int userId, CancellationToken cancellationToken)
        {
            // The snapshot is read only to choose which settings updater to open.
            var settings = _globalAppSettings.GetSnapshot(null, false);

            IGlobalAppSettingsUpdater globalAppSettings;

            // OpenID Connect with multitenancy enabled uses GetUpdaterAsync, and every other setup
            // edits the global scope. Both are opened with CancellationToken.None, so only the
            // commit can be cancelled.
            if (settings.AuthenticationType() == "OpenIdConnect" && settings.Get<bool>("multitenancy.enabled"))
            {
                globalAppSettings = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            }
            else
            {
                globalAppSettings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            }

            // The try/finally disposes the updater, if it is IDisposable, even when reading or
            // committing throws.
            try
            {
                var workGroupsCustomWorkTime = globalAppSettings.GetWorkTimeCustomWorkTime();
                // Every entry whose UserId matches is collected, not just the first.
                var workGroupSettingsToRemove = workGroupsCustomWorkTime.Where(x => x.UserId == userId).ToArray();

                // Committing only when something was removed means no settings write happens for
                // users without custom work times.
                if (workGroupSettingsToRemove.Any())
                {
                    workGroupsCustomWorkTime.RemoveRange(workGroupSettingsToRemove);
                    globalAppSettings.SetWorkTimeCustomWorkTime(workGroupsCustomWorkTime);

                    await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                (globalAppSettings as IDisposable)?.Dispose();
            }
        }
    }
}
