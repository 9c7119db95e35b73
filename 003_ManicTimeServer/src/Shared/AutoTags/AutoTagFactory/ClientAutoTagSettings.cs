namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;

/// <summary>An auto-tag timeline's rules and its user's settings, as the server evaluates them.</summary>
public class ClientAutoTagSettings
{
    public ClientAutoTagSettings(AutoTagSettings settings, AutoTagPrivateSettings privateSettings, AutoTagServiceOptions options)
    {
        Rules = settings?.Rules ?? Array.Empty<AutoTagRule>();
        PrivateSettings = privateSettings;
        Options = options;
    }

    public AutoTagRule[] Rules { get; }

    public AutoTagPrivateSettings PrivateSettings { get; }

    public AutoTagServiceOptions Options { get; }

    /// <summary>Whether the rules may read the timeline: any when the whitelist names none.</summary>
    public bool IsTimelineAllowed(string timelineKey) =>
        PrivateSettings?.TimelineWhitelist is not { Length: > 0 } whitelist || whitelist.Any(w => w.TimelineKey == timelineKey);
}
