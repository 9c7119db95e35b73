namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A grouping column of a generated timesheet (one of a column option that spans several: "Tag 1", "Tag 2").</summary>
public class GeneratedColumn
{
    public string Name { get; init; }

    public ColumnType ColumnType { get; init; }
}
