/*
 * Reads server users and the timelines they own, each call wrapped in a Profiler.Task scope. User
 * lookups go through _userDatabase with a query built from UserDatabaseQuery.All, either as passed
 * in or narrowed to one id. Timelines come from _timelineService as a full list and are filtered
 * to one owner in memory.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using SystemInformation;
    using Timelines;
    using Shared.Profiling;
    using Shared;
    using Shared.SystemInformation;
    using Shared.Timelines;
    using Shared.Users;
    using Autofac;

    public partial class UserService
    {

        /// <inheritdoc />
        public async Task<ServerUser[]> GetUsersAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetUsersAsync)))
            {
                return await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <inheritdoc />
        public async Task<ServerUser> GetUserAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetUserAsync)))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);

                // SingleOrDefault gives null when no user has this id and throws if the query
                // returns more than one record.
                return users.SingleOrDefault();
            }
        }

        /// <inheritdoc />
        public async Task<Timeline[]> GetTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(GetTimelinesAsync)))
            {
                var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

                // Every timeline is loaded first and then filtered by owner, so a user with no
                // timelines gets an empty array, not null.
                return allTimelines.Where(t => t.UserId == userId).ToArray();
            }
        }
    }
}
