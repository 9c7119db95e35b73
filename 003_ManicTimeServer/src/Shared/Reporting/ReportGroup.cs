using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>A group of a timeline's report: an application, a document, a tag...</summary>
public class ReportGroup
{
    public int GroupId { get; init; }

    public string Name { get; init; }

    public string Key { get; init; }

    public string Color { get; init; }

    public bool SkipColor { get; init; }

    public string Icon16 { get; init; }

    public int? FolderId { get; init; }

    public byte ReportGroupType { get; init; }

    /// <summary>The timeline whose report it is of.</summary>
    public string TimelineKey { get; init; }

    /// <summary>Of a tag: whether it is the billable label.</summary>
    public bool? IsBillable => ReportGroupType == (byte)Reporting.ReportGroupType.Tag ? TagLabels.Billable.Equals(Key, StringComparison.OrdinalIgnoreCase) : null;
}
