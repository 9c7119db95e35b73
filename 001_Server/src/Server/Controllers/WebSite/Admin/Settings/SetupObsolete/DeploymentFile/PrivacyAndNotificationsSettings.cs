/*
 * Holds optional tray icon and coming-from-away notification flags for deployment.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class PrivacyAndNotificationsSettings
	{
		public bool? ShowTrayIcon { get; set; }
		public bool? ComingFromAwayNotification { get; set; }
	}
}
