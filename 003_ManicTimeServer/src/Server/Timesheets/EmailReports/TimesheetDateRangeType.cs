namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

/// <summary>The days a timesheet e-mail covers: the whole day, week, month or year before the day it is sent.</summary>
public enum TimesheetDateRangeType
{
    Day,
    Week,
    Month,
    Year
}
