using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Named settings of the server's own types.</summary>
public static class ServerGlobalAppSettingsExtensions
{
    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) => updater.Get<List<CustomWorkTimeSettings>>("workTime.custom") ?? new();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> value) => updater.Update("workTime.custom", value);

    public static RequiredPresenceSettings GetWorkTimeRequiredPresence(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<RequiredPresenceSettings>("workTime.requiredPresence");

    public static ExpectedWorkHoursSettings GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ExpectedWorkHoursSettings>("workTime.expectedWorkHours");

    public static void SetWorkTimeActiveTime(this IGlobalAppSettingsUpdater updater, ServerActiveTimeSettings value) => updater.Update("workTime.activeTime", value);
}
