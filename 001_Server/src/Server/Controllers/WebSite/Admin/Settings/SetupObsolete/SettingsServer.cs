/*
 * SettingsServer holds one server entry of the client settings JSON. Its static methods convert it
 * to and from the legacy server settings type, translating the legacy tag modes display, highlight
 * and allowOnly into none, warn and strict and back. SettingsServerTimeline is a timeline
 * selection whose home defaults to device. SettingsServerTimelineDto is its serializable form,
 * which stores null in place of that default home.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;

// ReSharper disable All
public class SettingsServer
{
    public string Id { get; set; }

    public string Url { get; set; }

    public string? AuthenticationType { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    public int? SyncInterval { get; set; }

    public int? TagRefreshInterval { get; set; }

    public string? ApproveTagsType { get; set; }

    public KeyValuePair<string, string>[]? DefaultRequestHeaders { get; set; }

    public SettingsServerTimelineDto[]? Timelines { get; set; }

    public bool PublishScreenshots { get; set; }

    /// <summary>
    /// Pairs the JSON tag-mode strings with ApproveServerTagsType; ApprovedTagTypeMapper looks it
    /// up from the enum side.
    /// </summary>
    public static readonly BiDictionary<string, ApproveServerTagsType> ApproveServerTagsTypeMap = new()
    {
        { "none", ApproveServerTagsType.None },
        { "warn", ApproveServerTagsType.Warn },
        { "strict", ApproveServerTagsType.Strict }
    };

    /// <summary>
    /// The URL doubles as the Id, and the auth type is always Windows, with no tokens. A publish
    /// interval of 60 becomes null, while any other value, including null, passes through unchanged
    /// (for example, 30 stays 30). Each legacy published timeline is converted, with a "device"
    /// home dropped to null.
    /// </summary>
    public static SettingsServer CreateServerDtoFromLegacy(ManicTimeSettingsServer server, int? publishInterval)
    {
        var id = server.Url;
        return new()
        {
            Id = id,
            Url = server.Url,
            AuthenticationType = AuthType.Windows,
            Username = server.Username,
            Password = server.Password,
            AccessToken = null,
            RefreshToken = null,
            SyncInterval = publishInterval == 60 ? null : publishInterval,
            TagRefreshInterval = null,
            ApproveTagsType = ApprovedTagTypeMapper(server.Tags),
            DefaultRequestHeaders = null,
            Timelines = server.PublishedTimelines?.Select(t => SettingsServerTimelineDto.Create(new SettingsServerTimeline(t.TimelineType, t.TimelineHome))).ToArray(),
            PublishScreenshots = server.PublishScreenshots
        };
    }

    /// <summary>
    /// Matching ignores case. For example, "Highlight" maps to Warn and then to "warn" through the
    /// map. Null or an unrecognised value such as "other" returns null.
    /// </summary>
    public static string? ApprovedTagTypeMapper(string? tag)
    {
        if (tag == null)
            return null;

        ApproveServerTagsType? type = null;
        if (tag.EqualsIgnoringCase("display"))
        {
            type = ApproveServerTagsType.None;
        }
        else if (tag.EqualsIgnoringCase("highlight"))
        {
            type = ApproveServerTagsType.Warn;
        }
        else if (tag.EqualsIgnoringCase("allowOnly"))
        {
            type = ApproveServerTagsType.Strict;
        }

        if (type.HasValue)
        {
            return ApproveServerTagsTypeMap.GetBySecondOrDefault(type.Value);
        }

        return null;
    }

    /// <summary>
    /// This is the reverse of ApprovedTagTypeMapper. Any ApproveTagsType other than none, warn or
    /// strict (ignoring case) leaves Tags null. Id, auth type, tokens, intervals and headers are
    /// not carried over.
    /// </summary>
    public static ManicTimeSettingsServer? CreateManicTimeSettingsServerFromJsonServer(SettingsServer server)
    {
        if (server == null)
        {
            return null;
        }

        string? tag = null;
        if (server.ApproveTagsType.EqualsIgnoringCase("none"))
        {
            tag = "display";
        }
        else if (server.ApproveTagsType.EqualsIgnoringCase("warn"))
        {
            tag = "highlight";
        }
        else if (server.ApproveTagsType.EqualsIgnoringCase("strict"))
        {
            tag = "allowOnly";
        }

        return new()
        {
            Url = server.Url,
            Username = server.Username,
            Password = server.Password,
            PublishedTimelines = server.Timelines?.Select(x => new ManicTimeSettingsServerPublishedTimeline
            {
                TimelineHome = x.Home,
                TimelineType = x.SchemaName
            }).ToArray(),
            PublishScreenshots = server.PublishScreenshots,
            Tags = tag
        };
    }
}

/// <summary>
/// Holds the two home values a timeline can name.
/// </summary>
public static class TimelineHome
{
    public static readonly string Device = "device";
    public static readonly string Server = "server";
}

public class SettingsServerTimeline
{
    public string SchemaName { get; }

    public string Home { get; }

    /// <summary>
    /// A null home is stored as DefaultHome, so Home is never null afterwards.
    /// </summary>
    public SettingsServerTimeline(string schemaName, string? home)
    {
        SchemaName = schemaName;
        Home = home ?? DefaultHome;
    }

    /// <summary>
    /// Both the schema name and the home are compared ignoring case, and a null home is read as the
    /// default. For example, a timeline ("Tags", "device") includes ("tags", null).
    /// </summary>
    public bool Includes(string timelineSchemaName, string? home)
    {
        if (string.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase))
            return string.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);

        return false;
    }

    public static readonly string DefaultHome = TimelineHome.Device; // if no "device" or "server" specified, assume most common "device"
}

public class SettingsServerTimelineDto
{
    public string SchemaName { get; set; }

    public string? Home { get; set; }

    /// <summary>
    /// A null timeline gives null, and a non-null timeline always gives a DTO.
    /// </summary>
    [return: NotNullIfNotNull(nameof(timeline))]
    public static SettingsServerTimelineDto? Create(SettingsServerTimeline? timeline) =>
        timeline == null ? null :
        new SettingsServerTimelineDto()
        {
            SchemaName = timeline.SchemaName,
            Home = timeline.Home == SettingsServerTimeline.DefaultHome ? null : timeline.Home
        };
}
