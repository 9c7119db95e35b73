using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>The settings screenshots.enabled, screenshots.dir and screenshots.keepDays.</summary>
public static class ScreenshotsSettingsExtensions
{
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        new(snapshot.Get<bool>("screenshots.enabled"), snapshot.Get<string>("screenshots.dir"), snapshot.Get<int?>("screenshots.keepDays"), true);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Update("screenshots.enabled", settings.Enabled).Update("screenshots.dir", settings.Dir).Update("screenshots.keepDays", settings.KeepDays);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) => updater.Update("screenshots.enabled", enabled);

    /// <summary>The folder screenshots are kept in: screenshots.dir, else the data folder's Screenshots.</summary>
    public static string ScreenshotsDir(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetScreenshotsSettings().Dir is { Length: > 0 } dir ? Paths.GetAbsolutePath(dir) : Path.Combine(snapshot.DataDir(), "Screenshots");
}
