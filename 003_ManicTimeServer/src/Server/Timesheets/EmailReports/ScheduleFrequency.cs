namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

/// <summary>How often a scheduled e-mail goes out; the schedule's day of the week, of the month or month and day say when.</summary>
public enum ScheduleFrequency
{
    Daily,
    Weekly,
    Monthly,
    Yearly
}
