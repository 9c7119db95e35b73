namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>What a report group is, by the schema of its timeline.</summary>
public enum ReportGroupType : byte
{
    Generic = 0,
    Application = 1,
    Document = 2,
    ComputerUsage = 3,
    Tag = 4,
    Tags = Tag,

    /// <summary>In reports only: the activities' own names of application timelines, their window titles.</summary>
    Title = 5,

    /// <summary>Tickets of an issue tracker; no built-in schema holds them.</summary>
    Ticket = 6
}
