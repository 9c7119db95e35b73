using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Named settings of the server's own types.</summary>
public static class ServerGlobalAppSettingsExtensions
{
    public static void SetWorkTimeActiveTime(this IGlobalAppSettingsUpdater updater, ServerActiveTimeSettings value) => updater.Update("workTime.activeTime", value);
}
