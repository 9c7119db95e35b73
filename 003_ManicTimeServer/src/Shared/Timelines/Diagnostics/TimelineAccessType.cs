namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>What a user wants to do with a timeline.</summary>
public enum TimelineAccessType
{
    Read,
    EditContent
}
