/*
 * Serves the admin setup page: it reads the deployment file stored in the global app settings,
 * checks domain credentials, and builds a new deployment file from the form fields, which it then
 * returns as a downloadable XML settings file. Every action first asserts the CreateSetup
 * operation on the request's authorization token. Post fills a fresh JsonDeploymentFile section by
 * section with the private parse helpers, then passes it to SaveSetupSettingsJsonAsync. That
 * method copies stored passwords back in where the form asked to keep them and commits the file,
 * unless the token has ModifyNotAllowed. In that case the built file is still returned but not
 * saved.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
    [Route("ui-api/setup-obsolete")]
    public class SetupObsoleteController : Controller
    {
        /// <summary>
        /// Gives the current request's authorization token, used both to require CreateSetup and to
        /// detect ModifyNotAllowed, which turns checks and saves into no-ops.
        /// </summary>
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        /// <summary>
        /// Source of the stored deployment file, through a read snapshot, and of the global-scope
        /// updater used to replace it.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;

        public SetupObsoleteController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet("")]
        public object Get(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var deploymentFile = _globalAppSettings
                .GetSnapshot()
                .GetDeploymentFile();
            // Null is returned when no deployment file has been saved yet, so the page opens with
            // no prefilled values.
            if (deploymentFile == null)
                return null;

            // UpdateHostname is called with true here, whereas CheckUser and
            // SaveSetupSettingsJsonAsync pass false.
            deploymentFile.UpdateHostname(true);
            return JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);
        }

        [Authorize]
        [HttpGet("checkUser")]
        public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var success = false;

            // Tokens with ModifyNotAllowed get true straight away, so no directory lookup is done
            // for them.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
                return true;

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                {
                    success = false;
                }
                else
                {
                    var parts = clientUsername.Split('\\');
                    if (parts.Length == 2)
                    {
                        // When the form keeps the existing password, the password it sent is
                        // replaced by the one stored on the saved server settings, which may be
                        // null if nothing is stored.
                        if (updateClientPassword)
                        {
                            var deploymentFile = _globalAppSettings
                                .GetSnapshot()
                                .GetDeploymentFile();
                            deploymentFile?.UpdateHostname(false);
                            clientPassword = deploymentFile?.Server?.Password;
                        }

                        // A PrincipalContext bound to the named domain checks the credentials
                        // against that domain; any failure here, such as an unreachable domain, is
                        // caught below, logged, and reported as false.
                        using var pc = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, parts[0]);
                        success = pc.ValidateCredentials(parts[1], clientPassword);
                    }
                    else
                    {
                        success = false;
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                success = false;
            }

            return success;
        }

        [Authorize]
        [HttpPost("")]
        public async Task<object> Post(
            string licenseType,
            string licenseName,
            string licenseKey,
            string serverUrl,
            bool publishTagTimeline,
            bool publishTagTimelineLegacy,
            bool publishComputerUsageTimeline,
            bool publishApplicationsTimeline,
            bool publishDocumentsTimeline,
            bool publishScreenshots,
            string loadTagsFromServerOption,
            string publishInterval,
            bool hideIcon,
            string password,
            bool allowUserSettingsEdit,
            bool allowUserOffTheRecord,
            string dataFolderOption,
            string dataFolder,
            bool checkForNewVersion,
            int awayWhenInactiveFor,
            bool showAwayView,
            bool enableScreenshots,
            bool trackPrivateBrowsing,
            bool trackingScheduleEnabled,
            string[] trackingScheduleWeekdays,
            string trackingScheduleFrom,
            string trackingScheduleTo,
            string applicationTracking,
            string applicationsList,
            string webSiteTracking,
            string webSitesList,
            string logOnAs,
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            bool updatePassword
        )
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var manicTime = new ManicTimeSettings();
            var newDeploymentFile = new JsonDeploymentFile();

            #region general
            // A data folder is written only when the custom option is chosen and a path is given,
            // so the Paths section stays unset otherwise.
            if (dataFolderOption == "custom")
                if (!string.IsNullOrEmpty(dataFolder))
                    newDeploymentFile.Paths = new PathsSettings { DataDir = dataFolder };

            if (hideIcon)
                newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;

            // A password made only of whitespace counts as empty and leaves Database unset, which
            // lets SaveSetupSettingsJsonAsync fall back to the stored password when updatePassword
            // is set.
            if (!string.IsNullOrEmpty(password?.Trim()))
                newDeploymentFile.Database = new DatabaseSettings { Password = password.Trim() };

            newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;
            #endregion

            #region privacy
            newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

            ParseJsonTrackingLists(
                newDeploymentFile,
                applicationTracking,
                applicationsList,
                webSiteTracking,
                webSitesList
            );
            #endregion

            #region away
            newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
            newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

            // The away notification is turned off whenever the tray icon is hidden, whatever
            // showAwayView says.
            newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = (!hideIcon && showAwayView);
            #endregion

            #region screenshots
            newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;

            ParseJsonTackingSchedule(
                newDeploymentFile,
                trackingScheduleEnabled,
                trackingScheduleWeekdays,
                trackingScheduleFrom,
                trackingScheduleTo
            );
            #endregion

            #region license
            // For "license" both name and key must be non-blank after trimming, and they are
            // stored joined by a newline, so name "Name" and key "KEY" give "Name\nKEY". For
            // "trial" the literal "trial" is stored, and any other value leaves the license unset.
            if (licenseType == "license")
            {
                if (!string.IsNullOrEmpty(licenseKey?.Trim()))
                    if (!string.IsNullOrEmpty(licenseName?.Trim()))
                        newDeploymentFile.Licensing.License = licenseName.Trim() + "\n" + licenseKey.Trim();
            }
            else if (licenseType == "trial")
            {
                newDeploymentFile.Licensing.License = "trial";
            }
            #endregion

            #region integration
            manicTime.Upgrade = new ManicTimeSettingsUpgrade { Check = checkForNewVersion };
            newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;
            #endregion

            #region publish
            // The whole Server section, including timelines and custom log-on, is built only when
            // a non-blank server URL is given.
            if (!string.IsNullOrEmpty(serverUrl?.Trim()))
            {
                var settingsServer = new SettingsServer { Url = serverUrl.Trim() };

                var timelines = new List<SettingsServerTimelineDto>();

                // Only the tag timeline gets the "server" home, and only when the legacy option is
                // off; the other timelines always have a null home.
                if (publishTagTimeline)
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = publishTagTimelineLegacy ? null : "server",
                        SchemaName = "ManicTime/Tags"
                    });

                if (publishComputerUsageTimeline)
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "ManicTime/ComputerUsage"
                    });

                if (publishApplicationsTimeline)
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "ManicTime/Applications"
                    });

                if (publishDocumentsTimeline)
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "ManicTime/Documents"
                    });

                settingsServer.Timelines = timelines.ToArray();

                settingsServer.PublishScreenshots = publishScreenshots;
                // An interval that does not parse as an integer leaves SyncInterval at its default
                // instead of failing the request.
                if (int.TryParse(publishInterval, out var syncInterval))
                    settingsServer.SyncInterval = syncInterval;

                if (loadTagsFromServerOption != "skip")
                    settingsServer.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);

                // A custom account is stored only when the username is non-blank; the username is
                // trimmed but the password is kept exactly as sent.
                if (logOnAs == "custom")
                    if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                    {
                        settingsServer.Username = clientUsername.Trim();
                        settingsServer.Password = clientPassword;
                    }
                    
                newDeploymentFile.Server = settingsServer;
            }
            #endregion

            // CancellationToken.None is passed, so the save does not depend on the request's
            // cancellation token.
            var savedDeploymentFile = await SaveSetupSettingsJsonAsync(newDeploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

            // The response is built from the file SaveSetupSettingsJsonAsync returns, which
            // already includes any passwords copied from the stored settings.
            var deploymentFile = JsonDeploymentFile.CreateManicTimeSettingsFromJson(savedDeploymentFile);
            var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
            var result = serializer.Serialize(deploymentFile, false, true, true);
            var webContent = new MemoryStream(new UTF8Encoding(true).GetBytes(result));
            Response.ContentType = MediaTypes.ApplicationXml;
            // The attachment header makes the browser download the XML as ManicTimeSettings.xml
            // rather than show it.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
            return webContent;
        }

        /// <summary>
        /// Turns a multi-line text box into a list of trimmed entries, one per line; null input
        /// gives null, which leaves the target list unset.
        /// </summary>
        string[] SplitTrackingList(string text)
        {
            if (text == null)
                return null;

            return text
                .SplitIntoLines(StringSplitOptions.RemoveEmptyEntries)
                .Select(_ => _.Trim())
                .ToArray();
        }

        void ParseJsonTackingSchedule(JsonDeploymentFile deploymentFile, bool trackingScheduleEnabled,
            string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo)
        {
            // Nothing is written when the schedule is off or no weekdays were sent.
            if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
                return;

            // TimeSpan.Parse throws on a missing or badly formatted time, so bad times fail the
            // request rather than being skipped.
            var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
            var trackTo = TimeSpan.Parse(trackingScheduleTo);

            deploymentFile.Tracking.Schedule = new TrackingScheduleDto();
            // Each weekday string is parsed as an integer and gets the same single window,
            // formatted as hh:mm; "8:05" to "17:30" becomes "08:05" and "17:30" for every selected
            // day.
            deploymentFile.Tracking.Schedule.Days = trackingScheduleWeekdays
                .Select(_ =>
                    new Day(
                        int.Parse(_), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}") }
                    )
                )
                .ToArray();
        }

        /// <summary>
        /// Maps the application and website list modes onto the tracking lists. "only" fills the
        /// whitelist, "except" fills the blacklist, and any other value leaves that list unset.
        /// </summary>
        private void ParseJsonTrackingLists(JsonDeploymentFile deploymentFile, string trackingListMode, string applications, string websiteTrackingListMode, string webSites)
        {
            // The TrackingLists section is created only when at least one mode differs from "all";
            // with applications "all" and websites "only", it holds just a website whitelist.
            if (trackingListMode != "all" || websiteTrackingListMode != "all")
            {
                deploymentFile.Tracking.TrackingLists = new TrackingListsDto
                {
                    IncludeChildProcesses = false
                };

                if (trackingListMode == "only")
                    deploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applications);
                else if (trackingListMode == "except")
                    deploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applications);

                if (websiteTrackingListMode == "only")
                    deploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSites);
                else if (websiteTrackingListMode == "except")
                    deploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSites);
            }
        }

        /// <summary>
        /// Merges stored secrets into the new file and persists it, returning the same instance it
        /// was given.
        /// </summary>
        private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            var dsp = _globalAppSettings.GetSnapshot().GetDeploymentFile();
            dsp?.UpdateHostname(false);
            
            // When the existing client password is kept, the password from the form is dropped. It
            // becomes null if no username was set, or else the stored server password.
            if (updateClientPassword)
                if (newDeploymentFile.Server != null)
                    newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
                        ? null
                        : dsp?.Server?.Password;

            // When the database password is kept and the form gave none, the stored one is copied
            // in; this is null if nothing is stored.
            if (updatePassword)
                if (string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                    newDeploymentFile.Database = new DatabaseSettings { Password = dsp?.Database?.Password };

            newDeploymentFile.UpdateHostname();
            
            // Tokens with ModifyNotAllowed skip the commit entirely, so the stored settings stay
            // unchanged while the caller still gets the built file.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                // The updater is disposed by the using declaration when the method returns, after
                // CommitAsync has written the new deployment file.
                using var globalAppSettings = await _globalAppSettings
                    .GetUpdaterForGlobalScopeAsync(cancellationToken)
                    .ConfigureAwait(false);

                globalAppSettings.SetDeploymentFile(newDeploymentFile);
                await globalAppSettings
                    .CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            return newDeploymentFile;
        }
    }
}
