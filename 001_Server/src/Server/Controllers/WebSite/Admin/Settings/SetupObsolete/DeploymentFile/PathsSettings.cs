/*
 * Holds the custom data directory path of a deployment file.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class PathsSettings
	{
		public string DataDir { get; set; }
	}
}
