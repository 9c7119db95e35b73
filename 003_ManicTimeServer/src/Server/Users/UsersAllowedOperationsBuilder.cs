/*
 * Caches operation sets for each distinct combination of user id, type, status and deleted flag.
 * Repeated lookups for the same combination reuse one set built by UserAllowedOperationsBuilder.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Users
{
    public class UsersAllowedOperationsBuilder
    {
        readonly UserAllowedOperationsBuilder _userBuilder;
        /// <summary>
        /// Whether a lookup hits the cache depends on how AllowedOperationsUser defines equality.
        /// </summary>
        readonly Dictionary<AllowedOperationsUser, IReadOnlySet<ServerUserOperation>> _cache = new();

        public UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userBuilder)
        {
            _userBuilder = userBuilder;
        }

        public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
        {
            var u = new AllowedOperationsUser(user.UserId, user.UserType, (ServerUserStatus)user.ActiveStatus, user.Deleted);

            if (!_cache.TryGetValue(u, out var s))
            {
                // ToHashSet runs the lazy iterator once and stores the result for later lookups.
                s = _userBuilder.GetAllowedOperations(u).ToHashSet();
                _cache.Add(u, s);
            }

            return s;
        }
    }
}
