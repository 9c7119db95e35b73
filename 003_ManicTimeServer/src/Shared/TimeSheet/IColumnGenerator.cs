namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>The totals columns of a timesheet: the days of the range each one sums.</summary>
public interface IColumnGenerator
{
    int ColumnsCount { get; }

    DateOnly[] DatesInRange(DateOnly from, DateOnly to);

    int GetColumnIndex(DateOnly date);
}
