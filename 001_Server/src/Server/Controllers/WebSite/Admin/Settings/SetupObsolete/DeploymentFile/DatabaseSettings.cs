/*
 * Holds the database password section of a deployment file.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class DatabaseSettings
	{
		public string Password { get; set; }
	}
}
