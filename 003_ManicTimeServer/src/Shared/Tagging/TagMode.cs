namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>How tags are put where a timeline has tags already.</summary>
public enum TagMode
{
    /// <summary>Beside the tags there (both stay).</summary>
    DoubleTag,

    /// <summary>Only where there are none.</summary>
    FillBlanks,

    /// <summary>In place of the tags there.</summary>
    Overwrite,

    /// <summary>Only the tags the target does not hold already (a device's own tags, not those it loaded from the server).</summary>
    NonServerOnly
}
