namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

public record GetUpdatesOptions
{
    /// <summary>Also gives the groups and group lists of the changed activities, and the groups of the changed group lists.</summary>
    public bool IncludeRelatedGroups { get; init; } = true;
}
