/*
 * Reads and writes the environment display settings in the global app settings. Both methods use
 * the same "environmentDisplay" key, so a value saved by the updater is the one the snapshot
 * returns.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public static class EnvironmentDisplayAppSettingsExtensions
{
public static EnvironmentDisplaySettings GetEnvironmentDisplay(this IGlobalAppSettingsSnapshot snapshot)
{
return snapshot.Get<EnvironmentDisplaySettings>("environmentDisplay");
}

public static void SetEnvironmentDisplay(this IGlobalAppSettingsUpdater updater, EnvironmentDisplaySettings value)
{
updater.Update("environmentDisplay", value);
}
}
