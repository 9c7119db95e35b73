/*
 * Holds the license text of a deployment file.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class LicensingSettings
	{
		public string License { get; set; }
	}
}
