using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline of the server: a client's published timeline (its device is the master), a timeline the server keeps
/// (the server tag timeline) or one filled from an outside source. Its data is its change log, kept under its
/// <see cref="PublishKey"/>, which a republish renews.
/// </summary>
public class Timeline
{
    public string TimelineKey { get; set; }

    public string PublishKey { get; set; }

    public int OwnerId { get; set; }

    public string EnvironmentId { get; set; }

    public string DisplayName { get; set; }

    public ChangeLogSchema Schema { get; set; }

    /// <summary>The change log clients read and write; null for a timeline whose data comes from an outside source.</summary>
    public TimelineChangeLog PublicChangeLog { get; set; }

    /// <summary>The outside source of a private timeline.</summary>
    public TimelineSource Source { get; set; }

    /// <summary>At most one timeline has this key (a user's server auto-tag timeline).</summary>
    public string SingleInstanceKey { get; set; }

    public string JsonConfiguration { get; set; }

    public Dictionary<string, TimelineProperty> Properties { get; set; } = new();

    /// <summary>What a device that publishes with the activities update protocol last sent.</summary>
    public DeviceUpdateState UpdateState { get; set; }

    /// <summary>The entity ids of the ids a device that publishes with the activities update protocol gave ("group:12").</summary>
    public Dictionary<string, int> LegacyEntityIds { get; set; } = new();

    public TimelineUpdate LastUpdate { get; set; }

    public SystemEnvironment CreatedFromEnvironment { get; set; }

    [JsonIgnore]
    public string Timestamp { get; set; }

    /// <summary>The id of the last change, or null while the change log is empty.</summary>
    public RandomSequence? GetLastChangeId() => PublicChangeLog is { LastChangeId.Sequence: > 0 } changeLog ? changeLog.LastChangeId : null;
}
