/*
 * Works out which management operations may be applied to one user. The answer depends on the
 * server's authentication type, the id of the acting user, and whether the user count is below the
 * license limit. Results are yielded lazily in a fixed order.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Users
{
    public class UserAllowedOperationsBuilder
    {
        readonly string _authenticationType;
        readonly int _currentUserId;
        readonly bool _isUserCountBelowLicenseLimitAsync;

        public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimitAsync)
        {
            _authenticationType = authenticationType;
            _currentUserId = currentUserId;
            _isUserCountBelowLicenseLimitAsync = isUserCountBelowLicenseLimitAsync;
        }

        public IEnumerable<ServerUserOperation> GetAllowedOperations(AllowedOperationsUser user)
        {
            // Deleted users, users with a pending password reset, and every user under
            // OpenIdConnect get no operations at all.
            if (user.Deleted || user.Status == ServerUserStatus.PasswordResetRequested || _authenticationType == "OpenIdConnect")
                yield break;

            // Account-specific operations need the server and the user to share an authentication
            // type. A ManicTime user on a Windows server gets neither block, but still gets the
            // archive, rename and delete checks below.
            if (_authenticationType == "ManicTime" && user.UserType == "ManicTime")
            {
                // For example, when user 7 views their own account, they get no ResetPassword,
                // Archive or Delete, but still get ChangeEmail and Rename.
                bool canResetPassword = user.UserId != _currentUserId && (user.Status == ServerUserStatus.Enabled || user.Status == ServerUserStatus.PasswordResetFailed);
                if (canResetPassword)
                    yield return ServerUserOperation.ResetPassword;

                if (user.Status == ServerUserStatus.Suspended)
                    yield return ServerUserOperation.Activate;

                yield return ServerUserOperation.ChangeEmail;
            }
            else if (_authenticationType == "Windows" && user.UserType == "Windows")
            {
                yield return ServerUserOperation.NameFromAD;
            }

            // An archived user at or over the license limit gets neither Unarchive nor Archive.
            if (user.Status == ServerUserStatus.Archived && _isUserCountBelowLicenseLimitAsync)
            {
                yield return ServerUserOperation.Unarchive;
            }
            else if (user.Status != ServerUserStatus.Archived)
            {
                if (user.UserId != _currentUserId)
                {
                    yield return ServerUserOperation.Archive;
                }
            }

            yield return ServerUserOperation.Rename;

            if (user.UserId != _currentUserId)
                yield return ServerUserOperation.Delete;
        }
    }
}
