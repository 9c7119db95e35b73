using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

namespace Oblatix.ManicTime.Shared.Searching;

/// <summary>
/// The activities of the timelines that end after <see cref="FromTime"/> and at or before <see cref="ToTime"/> (local
/// clock times; open when not given) and match the filter, in the order given.
/// </summary>
public record ActivitySearchQuery(string[] TimelineKeys, DateTime? FromTime, DateTime? ToTime, string? Filter, ActivityReader.EnumerateActivitiesOrder Order);
