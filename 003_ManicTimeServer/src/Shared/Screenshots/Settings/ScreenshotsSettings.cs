namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>Whether the server keeps the screenshots clients upload, in which folder (none: the data folder's Screenshots) and for how many days (none: for ever).</summary>
public class ScreenshotsSettings
{
    public ScreenshotsSettings(bool enabled, string dir, int? daysLimit, bool daysLimitEnabled)
    {
        Enabled = enabled;
        Dir = dir;
        KeepDays = daysLimitEnabled ? daysLimit : null;
    }

    public bool Enabled { get; }

    public string Dir { get; }

    public int? KeepDays { get; }
}
