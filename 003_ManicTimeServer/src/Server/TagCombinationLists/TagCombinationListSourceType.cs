namespace Oblatix.ManicTime.Server.TagCombinationLists;

/// <summary>Where the server's tag combination list comes from.</summary>
public enum TagCombinationListSourceType
{
    None,

    /// <summary>Typed in by an administrator.</summary>
    Manual,

    /// <summary>A text file on the server, a combination a line.</summary>
    File,

    /// <summary>A text file at an address, a combination a line.</summary>
    Url,

    /// <summary>Posted to api/tagCombinationList by another program.</summary>
    Service
}
