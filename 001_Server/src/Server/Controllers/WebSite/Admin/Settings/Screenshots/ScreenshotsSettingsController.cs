/*
 * Reads and writes the global screenshot settings through ui-api/screenshotsSettings for signed-in
 * callers with the EditScreenshotsSettings operation. The GET action takes a fresh settings
 * snapshot, checks the token, and returns the enabled flag, adding keep-days and directory unless
 * the authentication type is OpenIdConnect. The POST action returns silently for a
 * ModifyNotAllowed token, then asserts EditScreenshotsSettings. Outside OpenIdConnect it opens a
 * global-scope updater, writes either a full settings record or only the enabled flag, and commits
 * before the using declaration disposes the updater.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    [RouteAttribute("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        /// <summary>
        /// Source of the caller's token used for the per-operation checks in both actions.
        /// </summary>
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        /// <summary>
        /// Injected snapshot; only SaveScreenshotsSettings reads the authentication type from it,
        /// while the GET action takes its own snapshot from _globalAppSettings.
        /// </summary>
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
        }

        [HttpGetAttribute]
        [RouteAttribute("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var appSettingsSnapshot = _globalAppSettings.GetSnapshot();

            // The assertion runs before any screenshot setting is read, so an unauthorized caller
            // gets none of them.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

            ScreenshotsSettings settings = appSettingsSnapshot.GetScreenshotsSettings();

            // Under OpenIdConnect only Enabled is filled, so Dir and KeepDays come back null.
            if (appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = settings.Enabled,
                    KeepDays = settings.KeepDays,
                    Dir = settings.Dir
                };
            }
            return new ScreenshotsSettingsViewModel
            {
                Enabled = settings.Enabled
            };
        }

        [HttpPostAttribute]
        [RouteAttribute("")]
        public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
        {
            // A ModifyNotAllowed token ends the request with no change and no error, before the
            // EditScreenshotsSettings assertion.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return;
            }
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
            // Under OpenIdConnect neither branch runs, so nothing is written.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                if (screenshotsEnabled)
                {
                    using IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // dir becomes null whenever isPathDefault is true, dropping any submitted
                    // path; daysLimitEnabled is always true and daysLimitValue may be null.
                    updater.SetScreenshotsSettings(new ScreenshotsSettings(
                        enabled: true,
                        dir: isPathDefault ? null : path,
                        daysLimit: daysLimitValue,
                        daysLimitEnabled: true));
                    await updater.CommitAsync();
                }
                else
                {
                    using IGlobalAppSettingsUpdater updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                    // On this branch path, isPathDefault and daysLimitValue are ignored; only the
                    // enabled flag, here false, is written.
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync();
                }
            }
        }
    }

    /// <summary>
    /// Shape returned by GetScreenshotsSettings; Dir and KeepDays stay unset under OpenIdConnect.
    /// </summary>
    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }
        public string Dir { get; set; }
        public int? KeepDays { get; set; }
    }
}
