/*
 * Wraps the body text passed to the timesheet report mail template.
 */
namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public record TimesheetReportMailTemplateViewModel(string BodyText);
