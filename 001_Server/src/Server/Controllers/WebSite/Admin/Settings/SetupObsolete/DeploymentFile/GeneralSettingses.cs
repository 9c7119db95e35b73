/*
 * Holds optional allow-edit and allow-exit flags of a deployment file.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class GeneralSettingses
    {
		public bool? AllowEdit { get; set; }
		public bool? AllowExit { get; set; }
	}
}
