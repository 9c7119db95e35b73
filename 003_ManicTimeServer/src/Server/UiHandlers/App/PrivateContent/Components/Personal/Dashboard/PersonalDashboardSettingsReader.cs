/*
 * Builds PersonalDashboardSettings for one user from a single snapshot of the global app settings,
 * using that user's custom work-time entry where one exists. The first active date comes from the
 * first/last active time report. Reading every value from the same snapshot keeps the returned
 * settings consistent with each other.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public class PersonalDashboardSettingsReader
    {
        public PersonalDashboardSettingsReader(GlobalAppSettings globalAppSettings, FirstLastActiveTimeReport firstLastActiveTimeReport)
        {
            _globalAppSettings = globalAppSettings;
            _firstLastActiveTimeReport = firstLastActiveTimeReport;
        }

        public async Task<PersonalDashboardSettings> GetAsync(int userId, CancellationToken cancellationToken)
        {
            var cfg = _globalAppSettings.GetSnapshot();
            var enh = cfg.GetWorkTimeExpectedWorkHours();
            var rp = cfg.GetWorkTimeRequiredPresence();
            var dayStartShift = cfg.GetDayStartShift();
            // SingleOrDefault gives null when the user has no custom entry, and throws when more
            // than one entry has the same owner.
            var cwt = cfg.GetWorkTimeCustomWorkTime().SingleOrDefault(a => a.OwnerId == userId);
            // A custom value wins when it is present; otherwise the global required-presence
            // setting is used, so a user's entry can turn presence off even when it is on
            // globally.
            var requiredPresenceEnabled = cwt?.RequiredPresence?.Enabled ?? rp.Enabled;
            // When presence is not required, both times are null rather than a default window.
            var requiredStartTimeOfDay = requiredPresenceEnabled ? (TimeOnly?)TimeOnly.FromTimeSpan(cwt?.RequiredPresence?.StartTimeOfDay ?? rp.StartTimeOfDay) : null;
            var requiredEndTimeOfDay  = requiredPresenceEnabled ? (TimeOnly?)TimeOnly.FromTimeSpan(cwt?.RequiredPresence?.EndTimeOfDay ?? rp.EndTimeOfDay) : null;
            var expectedWorkHoursEnabled = cwt?.ExpectedWorkHours?.Enabled ?? enh.Enabled;
            // Hours become a time span, so 8 gives 08:00:00. When expected hours are disabled this
            // stays null, and the flag separately carries false.
            var expectedWorkHours = expectedWorkHoursEnabled ? (TimeSpanSeconds?)TimeSpan.FromHours(cwt?.ExpectedWorkHours?.Hours ?? enh.Hours) : null;
            var fa = await _firstLastActiveTimeReport.GetAsync(cancellationToken).ConfigureAwait(false);
            // The first active time is mapped through dayStartShift to the date of the day it
            // belongs to. A missing report or a missing time gives null.
            DateOnly? firstActiveDate = fa?.FirstActiveTime is { } fad ? ((DateTimeSeconds)fad).ShiftedStartDate(dayStartShift) : (DateOnly?)null;
            System.DayOfWeek firstDayOfWeek = cfg.GetGeneralFirstDayOfWeek();
            return new PersonalDashboardSettings(requiredStartTimeOfDay, requiredEndTimeOfDay, expectedWorkHoursEnabled, expectedWorkHours, firstActiveDate, dayStartShift, firstDayOfWeek);
        }

        private readonly GlobalAppSettings _globalAppSettings;
        private readonly FirstLastActiveTimeReport _firstLastActiveTimeReport;
    }
}
