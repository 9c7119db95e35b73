/*
 * Serves general settings to the web UI with ETag-based caching, lists selectable time zones, and
 * saves the theme choice. Building the settings and the time-zone list is delegated to
 * GeneralSettingsControllerService. The theme is written directly through a GlobalAppSettings
 * updater.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General
{
    /// <summary>
    /// There is no class-level Authorize; each action carries its own attribute.
    /// </summary>
    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserAccessor _userAccessor;
        private readonly GeneralSettingsControllerService _generalSettingsControllerService;

        public GeneralSettingsController(GlobalAppSettings globalAppSettings, IUserAccessor userAccessor,
                                         GeneralSettingsControllerService generalSettingsControllerService)
        {
            _globalAppSettings = globalAppSettings;
            _userAccessor = userAccessor;
            _generalSettingsControllerService = generalSettingsControllerService;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Get(CancellationToken cancellationToken)
        {
            var serverSettings = await _generalSettingsControllerService.CreateGeneralSettingsAsync(_userAccessor.User, cancellationToken);
            // The tag is a base64 hash of the serialized settings wrapped in double quotes, as
            // HTTP entity tags require, so it follows changes in the serialized content.
            var serverSettingsHash = "\"" + serverSettings.ToJson().GetHashAsBase64String() + "\"";
            // The header is added before the branch, so it is sent on both the 304 and the full
            // response.
            Response.Headers.Add(HeaderNames.ETag, serverSettingsHash);
            // If-None-Match is compared as a single exact string, so only an identical quoted tag
            // gives 304; a list of tags or a weak tag falls through to the full body.
            return serverSettingsHash == Request.Headers[HeaderNames.IfNoneMatch] ? (IActionResult)new StatusCodeResult(304) : new ObjectResult(serverSettings);
        }

        [Authorize]
        [HttpGet]
        [Route("timeZones")]
        public Task<Admin.Settings.General.Models.TimeZoneViewModel[]> GetTimeZones(CancellationToken cancellationToken) => _generalSettingsControllerService.GetTimeZones(cancellationToken);

        [Authorize]
        [HttpPost]
        [Route("saveTheme")]
        public async Task Save(bool darkTheme)
        {
            // Uses CancellationToken.None so an aborted request does not stop the update partway;
            // the updater is disposed when the method ends, after the commit.
            using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            globalAppSettingsUpdater.SetTheme(darkTheme ? Themes.Dark : Themes.Light);
            await globalAppSettingsUpdater.CommitAsync(CancellationToken.None);
        }
    }
}
