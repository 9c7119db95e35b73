/*
 * Computes the data behind the general settings and time-zone endpoints.
 * CreateGeneralSettingsAsync classifies the timelines visible to the current user by environment
 * id and owner. It also collects the feature names reported by the feature manager and hands both
 * to the GeneralSettings constructor. GetTimeZones builds a list of IANA zones led by a translated
 * system-default entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.FeatureManagement;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General
{
    public class GeneralSettingsControllerService
    {
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly GlobalAppSettings _appSettings;
        private readonly TranslationCache _translationCache;
        private readonly IFeatureManager _featureManager;

        public GeneralSettingsControllerService(TimelineServiceHelper timelineServiceHelper,
            IMultitenancySettings multitenancySettings, GlobalAppSettings appSettings,
            TranslationCache translationCache, IFeatureManager featureManager)
        {
            _timelineServiceHelper = timelineServiceHelper;
            _multitenancySettings = multitenancySettings;
            _appSettings = appSettings;
            _translationCache = translationCache;
            _featureManager = featureManager;
        }


        public async Task<GeneralSettings> CreateGeneralSettingsAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // Which timelines are visible is decided by the helper; the user argument is used only
            // for the ownership checks below.
            var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken);

            string serverEnvironmentId = _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
            // A timeline the user owns in another environment counts as a connected tracker, and
            // one in the server's own environment counts as a tags timeline. A user owning one
            // timeline of each kind gets true for both flags.
            bool isOwnTrackerConnected = timelines.Any(a => a.EnvironmentId != serverEnvironmentId && a.OwnerId == user.UserId);
            bool isOwnTagsTimeline = timelines.Any(a => a.EnvironmentId == serverEnvironmentId && a.OwnerId == user.UserId);
            // True when any visible timeline exists, including timelines owned by other users.
            bool isAnyDataToShow = timelines.Any();

            // Feature names are materialized into an array so the settings object holds a fixed
            // list.
            return new GeneralSettings(_appSettings, isOwnTrackerConnected, isOwnTagsTimeline, isAnyDataToShow, user, await _featureManager.GetFeatureNamesAsync().ToArrayAsync(cancellationToken).ConfigureAwait(false), _multitenancySettings);
        }

        public async Task<TimeZoneViewModel[]> GetTimeZones(CancellationToken cancellationToken)
        {
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false); 

            // The system-default entry always comes first, ahead of the zones reported by the
            // operating system.
            var resultList = new List<TimeZoneViewModel> { TimeZoneViewModel.SystemDefault(translation) };

            foreach (var item in System.TimeZoneInfo.GetSystemTimeZones())
            {
                // Zones with no IANA mapping are skipped, as are ids TimeZoneHelper marks as
                // generic. The kept zones stay in system enumeration order and use the system
                // display name, which is not translated.
                var ianaId = item.GetIanaIdOrNull();
                if (ianaId != null && !TimeZoneHelper.IsGenericTimeZone(ianaId))
                {
                    resultList.Add(new TimeZoneViewModel(ianaId, item.DisplayName));
                }
            }

            return resultList.ToArray();
        }
    }
}
