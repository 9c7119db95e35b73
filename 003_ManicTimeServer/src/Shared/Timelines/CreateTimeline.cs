using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>What a new timeline is made of; the factories name the kinds of timeline.</summary>
public class CreateTimeline
{
    public string TimelineKey { get; private init; }

    public int OwnerId { get; private init; }

    public string Name { get; private init; }

    public ChangeLogSchema Schema { get; private init; }

    /// <summary>The environment the timeline belongs to.</summary>
    public SystemEnvironment Environment { get; private init; }

    public SystemEnvironment CreatedFromEnvironment { get; private init; }

    public bool HasPublicChangeLog { get; private init; }

    public Change[] Changes { get; private init; } = Array.Empty<Change>();

    public DeviceUpdateState UpdateState { get; private init; }

    public Dictionary<int, string> LegacyIds { get; private init; } = new();

    public TimelineProperty[] Properties { get; private init; } = Array.Empty<TimelineProperty>();

    public string SingleInstanceKey { get; private init; }

    public string JsonConfiguration { get; private init; }

    public TimelineSource Source { get; private init; }

    /// <summary>A device's timeline that it publishes with the activities update protocol (API v2).</summary>
    /// <param name="legacyIds">The device's ids of <paramref name="changes"/>' entities, by entity id.</param>
    public static CreateTimeline MasterWithActivitiesUpdateProtocol(string timelineKey, int ownerId, string name, ChangeLogSchema schema, Change[] changes,
        DeviceUpdateState updateState, Dictionary<int, string> legacyIds, TimelineProperty[] properties, SystemEnvironment environment) => new()
    {
        TimelineKey = timelineKey, OwnerId = ownerId, Name = name, Schema = schema, Changes = changes, UpdateState = updateState,
        LegacyIds = legacyIds, Properties = properties ?? Array.Empty<TimelineProperty>(), Environment = environment,
        CreatedFromEnvironment = environment, HasPublicChangeLog = true
    };

    /// <summary>A timeline whose change log clients write on the server (API v3, the server tag timeline).</summary>
    public static CreateTimeline ServerMaster(string timelineKey, string singleInstanceKey, SystemEnvironment environment, int ownerId, string name,
        ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment createdFromEnvironment) => new()
    {
        TimelineKey = timelineKey, SingleInstanceKey = singleInstanceKey, Environment = environment, OwnerId = ownerId, Name = name, Schema = schema,
        Properties = properties ?? Array.Empty<TimelineProperty>(), CreatedFromEnvironment = createdFromEnvironment, HasPublicChangeLog = true
    };

    /// <summary>A timeline whose data the server computes or reads from an outside source; it has no public change log.</summary>
    public static CreateTimeline External(string timelineKey, string singleInstanceKey, SystemEnvironment environment, int authorUserId, string jsonConfigurationString,
        ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment createdFromEnvironment, TimelineSource source) => new()
    {
        TimelineKey = timelineKey, SingleInstanceKey = singleInstanceKey, Environment = environment, OwnerId = authorUserId,
        JsonConfiguration = jsonConfigurationString, Schema = schema, Properties = properties ?? Array.Empty<TimelineProperty>(),
        CreatedFromEnvironment = createdFromEnvironment, Source = source
    };
}
