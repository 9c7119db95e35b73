namespace Oblatix.ManicTime.Shared.TimeSheet;

/// <summary>What a timesheet groups its rows by, one column (or one column a tag, for <see cref="Tag"/>) each.</summary>
public enum ColumnType
{
    Tag,
    User,
    Device,
    Date
}
