/*
 * Groups timesheet rounding settings: an accuracy in seconds, a rounding option and a
 * never-round-to-zero flag.
 */
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public record TimesheetRounding(TimeSpanSeconds Accuracy, RoundingOption Type, bool NeverRoundToZero);
