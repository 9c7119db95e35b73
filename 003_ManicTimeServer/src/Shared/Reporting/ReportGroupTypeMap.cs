/*
 * Maps a report group type to the name of the schema its timelines use; Generic, Title and Ticket
 * have no schema of their own and fall to the group schema.
 */
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// Tags is an alias of Tag, so it takes the Tag branch.
/// </summary>
public static class ReportGroupTypeMap
{
    /// <summary>The schema of the timelines whose groups are of the type.</summary>
    public static string GetSchemaName(ReportGroupType reportGroupType) => reportGroupType switch
    {
        ReportGroupType.Application => ChangeLogSchemas.Application.Type.Name,
        ReportGroupType.Document => ChangeLogSchemas.Document.Type.Name,
        ReportGroupType.ComputerUsage => ChangeLogSchemas.ComputerUsage.Type.Name,
        ReportGroupType.Tag => ChangeLogSchemas.Tag.Type.Name,
        _ => ChangeLogSchemas.Group.Type.Name
    };
}
