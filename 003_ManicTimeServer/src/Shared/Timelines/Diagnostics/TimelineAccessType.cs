namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>What a user wants to do with a timeline.</summary>
public enum TimelineAccessType
{
    Read,
    EditContent,
    /// <summary>Deleting the owner's own content.</summary>
    Write,
    /// <summary>Deleting another user's content.</summary>
    Admin
}
