/*
 * Holds the optional automatic version check flag of a deployment file.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class AutomaticVersionCheckSettings
	{
		public bool? Enabled { get; set; }
	}
}
