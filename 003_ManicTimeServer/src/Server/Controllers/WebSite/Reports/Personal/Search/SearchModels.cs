/*
 * Records passed between the search controller and SearchService: a user-scoped query with time
 * range, device, filter and count limit, a result holding activities plus a follow-up query, and
 * the timeline types and devices offered to the search page.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

public record SearchInitDto(
    string[] TimelineTypes,
    SearchEnvironment[] Devices,
    bool ServerTimelineExists);

public record SearchParameters(string[] TimelineTypes, SearchEnvironment[] Environments, bool ServerTagTimelineExists);

public record SearchEnvironment(string EnvironmentId, string Name);

public record SearchQuery(
    int UserId,
    string EnvironmentId,
    string TimelineType,
    DateTime? FromTime,
    DateTime? ToTime,
    DateTime? MaxEndTime,
    string? Filter,
    int? MaxCount,
    bool OnlyUntagged = false);

public record SearchResult(ActivityReportActivity[] Activities, SearchQuery NextSearchQuery);
