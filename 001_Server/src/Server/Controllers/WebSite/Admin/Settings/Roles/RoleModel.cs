/*
 * Carries a role's id, display name, member users and an optional default flag.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles
{
	public class RoleModel
    {
		public string RoleId { get; set; }
		public string Name { get; set; }
		public string[] Users { get; set; }

		public bool? IsDefault { get; set; }
    }
}
