/*
 * Carries a team's name and two nullable arrays of user strings, AllUsers and Users, as plain
 * settable properties.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Teams;

public class SaveTeamGetModel
{
    public string? Name { get; set; }
    public string?[]? AllUsers { get; set; }
    public string?[]? Users { get; set; }
}
