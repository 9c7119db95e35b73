/*
 * Models the sectioned deployment settings document and converts it into the client settings
 * object that is later serialized to XML. The constructor fills every section except Paths and
 * Server. Because of that, the conversion reads Licensing, General, Tracking,
 * PrivacyAndNotifications, Screenshots and AutomaticVersionCheck directly, but reads Paths,
 * Database and Server through null-conditional access. CreateManicTimeSettingsFromJson copies
 * optional values only when they are set, then always builds user settings, the upgrade check and
 * a one-element server array.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class JsonDeploymentFile
	{
		public LicensingSettings Licensing { get; set; }
		public PathsSettings Paths { get; set; }
		public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; }
		public GeneralSettingses General { get; set; }
		public ScreenshotsSettingses Screenshots { get; set; }
		public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }
		public TrackingSettings Tracking { get; set; }
		public DatabaseSettings Database { get; set; }
		public SettingsServer Server { get; set; }

		/// <summary>
		/// Paths and Server stay null here; SetupObsoleteController.Post assigns them only for a
		/// custom data folder or a non-blank server URL.
		/// </summary>
		public JsonDeploymentFile()
		{
			Licensing = new LicensingSettings();
			Database = new DatabaseSettings();
			AutomaticVersionCheck = new AutomaticVersionCheckSettings();
			General = new GeneralSettingses();
			Screenshots = new ScreenshotsSettingses();
			PrivacyAndNotifications = new PrivacyAndNotificationsSettings();
			Tracking = new TrackingSettings();
		}

		public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile jsonSettings)
		{
			ManicTimeSettings visibleSettings = new ManicTimeSettings();

			if (!string.IsNullOrEmpty(jsonSettings.Paths?.DataDir))
			{
				visibleSettings.DataDirectory = new ManicTimeSettingsDataDirectory { Path = jsonSettings.Paths.DataDir };
			}

			// Only an explicit false adds the tray icon element; null and true both leave it out.
			if (jsonSettings.PrivacyAndNotifications.ShowTrayIcon == false)
			{
				visibleSettings.TrayIcon = new ManicTimeSettingsTrayIcon { Show = false };
			}

			if (!string.IsNullOrEmpty(jsonSettings.Database?.Password))
			{
				visibleSettings.Password = new ManicTimeSettingsValue { Value = jsonSettings.Database.Password };
			}

			// A null or missing SyncInterval leaves the publisher element unset.
			if (jsonSettings.Server?.SyncInterval != null)
			{
				visibleSettings.TimelinePublisher = new ManicTimeSettingsTimelinePublisher { PublishInterval = jsonSettings.Server?.SyncInterval};
			}

			// Nullable values pass through unchanged, so an unset flag stays null rather than
			// false; the legacy schedule conversion receives null when no schedule was set.
			visibleSettings.UserSettings = new UserSettingsDto
			{
				AllowEdit = jsonSettings.General.AllowEdit,
				AllowOffTheRecord = jsonSettings.Tracking.AllowOffTheRecord,
				AwayWhenInactiveFor = jsonSettings.Tracking.AwayWhenInactiveFor,
				ComingFromAwayNotification = jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification,
				EnableScreenshots = jsonSettings.Screenshots.EnableScreenshots,
				TrackPrivateBrowsing = jsonSettings.Tracking.TrackPrivateBrowsing,
				TrackingLists = jsonSettings.Tracking.TrackingLists,
				TrackingSchedule = LegacyTrackingScheduleDto.ToLegacyTrackingSchedule(jsonSettings.Tracking.Schedule)
			};

			if (!string.IsNullOrEmpty(jsonSettings.Licensing.License))
			{
				visibleSettings.License = new ManicTimeSettingsValue { Value = jsonSettings.Licensing.License };
			}

			visibleSettings.Upgrade = new ManicTimeSettingsUpgrade { Check = jsonSettings.AutomaticVersionCheck.Enabled };

			// Servers always has exactly one element, and the converter is called even when Server
			// is null.
			visibleSettings.Servers = new[] { SettingsServer.CreateManicTimeSettingsServerFromJsonServer(jsonSettings.Server) };
			
			return visibleSettings;
		}
	}
}
