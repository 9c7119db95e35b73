/*
 * Reports a user's username as a mail address exactly when UserType equals "ManicTime", using a
 * case-sensitive comparison.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public static class ServerUserExtensions
    {
        public static bool IsUsernameMail(this ServerUser user)
        {
            return user.UserType == "ManicTime";
        }
    }
}
