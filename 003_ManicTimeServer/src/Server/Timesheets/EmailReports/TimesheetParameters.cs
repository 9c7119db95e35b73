/*
 * Holds the timesheet options for a report: sources, date range kind, grouping, totals, notes,
 * rounding, filter and billable-only flag.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public record TimesheetParameters(TimesheetDataSource[] DataSources, TimesheetDateRangeType DateRangeType,
    ColumnOption[] GroupBy, TotalType TotalBy, bool IncludeNotes, TimesheetRounding Rounding, string Filter,
    bool OnlyBillable);
