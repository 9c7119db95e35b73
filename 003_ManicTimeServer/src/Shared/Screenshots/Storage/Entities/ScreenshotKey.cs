using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>A screenshot: the client's local time of it and its running number; the file it is kept in is not told to clients.</summary>
public record ScreenshotKey(DateTimeOffset Time, long? Sequence)
{
    [JsonIgnore]
    public string Path { get; init; }

    [JsonIgnore]
    public int? Width { get; init; }

    [JsonIgnore]
    public int? Height { get; init; }

    [JsonIgnore]
    public bool ApplicationChanged { get; init; }
}
