namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>The periods a timesheet sums its hours by: one total column, or one a day, week, month or year.</summary>
public enum TotalType
{
    None,
    Day,
    Week,
    Month,
    Year
}
