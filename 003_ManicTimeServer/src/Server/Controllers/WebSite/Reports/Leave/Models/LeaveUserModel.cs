/*
 * Flattens a ServerUser into a report-facing record that keeps only its id, username and display
 * name.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveUserModel(System.Int32 UserId, System.String Username, System.String DisplayName)
{
    public static LeaveUserModel Create(ServerUser user)
    {
        return new LeaveUserModel(user.UserId, user.Username, user.DisplayName);
    }
}
