using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
	[RouteAttribute("ui-api/setup-obsolete")]
	[Obfuscation(Exclude = false, Feature = "control flow", ApplyToMembers = true)]
	public class SetupObsoleteController : Controller
	{
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly GlobalAppSettings _globalAppSettings;

		public SetupObsoleteController(
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			GlobalAppSettings globalAppSettings)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Returns the stored deployment file in client settings form, or null when none exists.
		/// </summary>
		[Authorize]
		[HttpGetAttribute]
		[RouteAttribute("")]
		public object Get(CancellationToken cancellationToken)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

			JsonDeploymentFile deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
			// A null result reaches the client as an empty response rather than an error.
			if (deploymentFile == null)
            {
				return null;
            }
			// The stored copy was saved after TransformJson in SaveSetupSettingsJsonAsync, so it
			// is reversed here before conversion.
			deploymentFile.TransformBackJson(true);

			var settings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);
			return settings;
		}

		[Authorize]
		[HttpGetAttribute]
		[RouteAttribute("checkUser")]
		public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

			// ModifyNotAllowed short-circuits to true without contacting the domain.
			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
				return true;
            }
			try
			{
				if (string.IsNullOrEmpty(clientUsername))
				{
					return false;
				}
				string[] parts = clientUsername.Split('\\');
				if (parts.Length != 2)
				{
					return false;
				}

				// When the form keeps the stored client password, the password checked is the one
				// in the stored file's server section, read after TransformBackJson; a missing
				// server section gives null.
				if (!updateClientPassword)
                {
					var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
					JsonDeploymentFile deploymentFile = appSettingsSnapshot.GetDeploymentFile();
					deploymentFile.TransformBackJson(false);
					clientPassword = deploymentFile?.Server?.Password;
				}

				// Both binding to the domain and ValidateCredentials can throw, and the catch
				// below turns either failure into false.
				using var principalContext = new PrincipalContext(ContextType.Domain, parts[0]);
				return principalContext.ValidateCredentials(parts[1], clientPassword);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return false;
			}
		}

		/// <summary>
		/// Builds a deployment file from the setup form, saves it through
		/// SaveSetupSettingsJsonAsync and streams the resulting client settings as an XML
		/// attachment.
		/// </summary>
		[Authorize]
		[HttpPostAttribute]
		[RouteAttribute("")]
		public async Task<object> Post(
			string licenseType, string licenseName, string licenseKey, string serverUrl,
			bool publishTagTimeline, bool publishTagTimelineLegacy, bool publishComputerUsageTimeline, bool publishApplicationsTimeline, bool publishDocumentsTimeline,
			bool publishScreenshots, string loadTagsFromServerOption, string publishInterval, bool hideIcon, string password, bool allowUserSettingsEdit,
			bool allowUserOffTheRecord, string dataFolderOption, string dataFolder, bool checkForNewVersion,
			int awayWhenInactiveFor, bool showAwayView,
			bool enableScreenshots, bool trackPrivateBrowsing,
			bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo,
			string applicationTracking, string applicationsList,
			string webSiteTracking, string webSitesList,
			string logOnAs, string clientUsername, string clientPassword,
			bool updateClientPassword, bool updatePassword)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

			ManicTimeSettings visibleSettings = new ManicTimeSettings();

			JsonDeploymentFile jsonSettings = new JsonDeploymentFile();

			// A data folder is kept only for the custom option with a non-empty folder; otherwise
			// Paths stays null.
			if ((dataFolderOption == "custom") && !string.IsNullOrEmpty(dataFolder))
			{
				jsonSettings.Paths = new PathsSettings { DataDir = dataFolder };
			}

			// Hiding the icon writes an explicit false; otherwise ShowTrayIcon stays null and the
			// conversion omits the element.
			if (hideIcon)
			{
				jsonSettings.PrivacyAndNotifications.ShowTrayIcon = false;
			}

			// The password is trimmed before the check and before storing, so whitespace-only
			// input keeps the constructor's Database section with a null password.
			if (!string.IsNullOrEmpty(password?.Trim()))
			{
				jsonSettings.Database = new DatabaseSettings { Password = password.Trim() };
			}

			jsonSettings.General.AllowEdit = allowUserSettingsEdit;

			jsonSettings.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

			jsonSettings.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
			// Hiding the icon forces the away notification off; e.g. hideIcon true and
			// showAwayView true store false.
			jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;

			jsonSettings.Screenshots.EnableScreenshots = enableScreenshots;

			jsonSettings.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;

			// Both helpers write into jsonSettings.Tracking and leave their parts null when the
			// form asks for no restriction.
			ParseJsonTackingSchedule(jsonSettings, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);
			ParseJsonTrackingLists(jsonSettings, applicationTracking, applicationsList, webSiteTracking, webSitesList);

			// A license is name and key joined by a newline, stored only when both are non-blank
			// after trimming; "trial" stores that literal, and any other type leaves License null.
			if(licenseType == "license")
            {
				if(!string.IsNullOrEmpty(licenseKey?.Trim()))
                {
					if (!string.IsNullOrEmpty(licenseName?.Trim()))
					{
						jsonSettings.Licensing.License = licenseName.Trim() + "\n" + licenseKey.Trim();
					}
				}
            }
			else if(licenseType == "trial")
            {
				jsonSettings.Licensing.License = "trial";
			}

			visibleSettings.Upgrade = new ManicTimeSettingsUpgrade { Check = checkForNewVersion };
			jsonSettings.AutomaticVersionCheck.Enabled = checkForNewVersion;

			// The server section is built only for a non-blank URL; without one Server stays null
			// and every publishing option below is dropped.
			if (!string.IsNullOrEmpty(serverUrl?.Trim()))
			{
				SettingsServer server = new SettingsServer { Url = serverUrl.Trim() };

				List<SettingsServerTimelineDto> timelines = new List<SettingsServerTimelineDto>();

				if (publishTagTimeline)
				{
					// The tag timeline gets Home "server" unless the legacy option is set, which
					// leaves Home null; the other timelines always have a null Home, and order
					// follows these checks.
					timelines.Add(new SettingsServerTimelineDto { Home = publishTagTimelineLegacy ? null : "server", SchemaName = "ManicTime/Tags" });
				}
				if (publishComputerUsageTimeline)
				{
					timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/ComputerUsage" });
				}
				if (publishApplicationsTimeline)
				{
					timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Applications" });
				}
				if (publishDocumentsTimeline)
				{
					timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Documents" });
				}

				server.Timelines = timelines.ToArray();

				server.PublishScreenshots = publishScreenshots;

				// An empty or non-numeric interval leaves SyncInterval null, so the conversion
				// writes no publisher element.
				if (int.TryParse(publishInterval, out var syncInterval))
				{
					server.SyncInterval = syncInterval;
				}

				// The "skip" option leaves ApproveTagsType unset; any other value goes through
				// ApprovedTagTypeMapper.
				if (loadTagsFromServerOption != "skip")
				{
					server.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
				}

				// Credentials are taken only for the custom log-on option with a non-blank user
				// name; the password is stored untrimmed.
				if (logOnAs == "custom")
				{
					if (!string.IsNullOrEmpty(clientUsername?.Trim()))
					{
						server.Username = clientUsername.Trim();
						server.Password = clientPassword;
					}
				}

				jsonSettings.Server = server;
			}

			// The save runs with CancellationToken.None, so it does not follow the request's
			// cancellation.
			JsonDeploymentFile newDeploymentFile = await SaveSetupSettingsJsonAsync(jsonSettings, updatePassword, updateClientPassword, CancellationToken.None);

			JsonDeploymentFile deploymentFile = newDeploymentFile;
			
			var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
			
			// The XML is built from the file returned by the save, after the password merge and
			// TransformJson.
			string text = serializer.Serialize(JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile), removeNamespace: false, indent: true, formatEmptyElements: true);

			Response.ContentType = MediaTypes.ApplicationXml;
			Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
			// The body is the UTF-8 bytes of the XML text, sent with the content type and
			// attachment header set above.
			return new MemoryStream(new UTF8Encoding(true).GetBytes(text));
		}

		/// <summary>
		/// Merges stored passwords into the new file where the form did not ask to replace them,
		/// applies TransformJson and, unless the token holds ModifyNotAllowed, replaces the stored
		/// file. The stored file is read and reversed first, so its passwords are taken after
		/// TransformBackJson(false).
		/// </summary>
		private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
		{
			JsonDeploymentFile deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
			deploymentFile?.TransformBackJson(false);

			if (!updateClientPassword && newDeploymentFile.Server != null)
            {
				// With a client user name the stored client password is kept, otherwise it is
				// cleared; e.g. a user name but no stored file gives null.
				newDeploymentFile.Server.Password = !string.IsNullOrEmpty(newDeploymentFile.Server.Username) ? deploymentFile?.Server?.Password : null;
            }

			if (!updatePassword)
            {
				// Only a non-empty submitted password is swapped for the stored one; an empty one
				// stays empty.
				if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                {
					newDeploymentFile.Database.Password = deploymentFile?.Database?.Password;
				}
			}
			
			// Runs after the merge so the copied passwords are transformed too.
			newDeploymentFile.TransformJson();
			
            // With ModifyNotAllowed nothing is stored, but the transformed file is still returned
            // for the download.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
	            using (IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
	            {
		            updater.SetDeploymentFile(newDeploymentFile);
		            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
	            }
            }
            
			return newDeploymentFile;
		}

		/// <summary>
		/// Splits a text area into trimmed entries, dropping empty lines; a null list yields null.
		/// </summary>
		private string[] SplitTrackingList(string trackingList)
		{
			return trackingList?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
		}

		/// <summary>
		/// Builds one schedule day per selected weekday, all sharing the same from and to times.
		/// </summary>
		private void ParseJsonTackingSchedule(JsonDeploymentFile jsonSettings, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
		{
			// A disabled schedule or no weekdays leaves Schedule null.
			if (!trackingScheduleEnabled)
            {
				return;
            }
			if (trackingScheduleWeekdays == null)
            {
				return;
			}

			// TimeSpan.Parse throws on a missing or malformed time, which fails the request.
			TimeSpan trackFrom = TimeSpan.Parse(trackingScheduleFrom);
			TimeSpan trackTo = TimeSpan.Parse(trackingScheduleTo);


			jsonSettings.Tracking.Schedule = new TrackingScheduleDto();
			// Each weekday string becomes one Day with a single hh:mm window; e.g. weekdays "1"
			// and "2" with 8:00 to 16:30 give two days of 08:00–16:30, and int.Parse throws on a
			// non-numeric weekday.
			jsonSettings.Tracking.Schedule.Days =
				trackingScheduleWeekdays
				.Select(x => new Day(int.Parse(x), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}") }))
				.ToArray();
		}

		/// <summary>
		/// Turns the application and website tracking options into include or exclude lists.
		/// </summary>
		private void ParseJsonTrackingLists(JsonDeploymentFile jsonSettings, string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList)
		{
			if ((applicationTracking == "all") && (webSiteTracking == "all"))
			{
				return;
			}
			
			// Once either option is not "all", a list object is created with child processes
			// excluded.
			jsonSettings.Tracking.TrackingLists = new TrackingListsDto
			{
				IncludeChildProcesses = false
			};

			// "only" makes the application list a whitelist and "except" a blacklist; any other
			// value sets neither list, though TrackingLists still exists.
			if (applicationTracking == "only")
			{
				jsonSettings.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
			}
			else if (applicationTracking == "except")
			{
				jsonSettings.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);
			}

			// Websites follow the same only and except rule as applications.
			if (webSiteTracking == "only")
			{
				jsonSettings.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList); 
			}
			else if (webSiteTracking == "except")
			{
				jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList); 
			}
		}
	}
}
