namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>A column a timesheet groups by: the values an activity has in it (one value a column when it spans several).</summary>
public interface IColumnOption
{
    string Name { get; }

    ColumnType ColumnType { get; }

    Func<TimeSheetActivity, IEnumerable<object>> Rows { get; }

    bool MultipleColumns { get; }

    Func<int, string> GetIndexName { get; }
}
