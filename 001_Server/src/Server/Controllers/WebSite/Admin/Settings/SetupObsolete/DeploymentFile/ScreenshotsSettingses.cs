/*
 * Holds the optional screenshot enable flag of a deployment file.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class ScreenshotsSettingses
	{
		public bool? EnableScreenshots { get; set; }
	}
}
