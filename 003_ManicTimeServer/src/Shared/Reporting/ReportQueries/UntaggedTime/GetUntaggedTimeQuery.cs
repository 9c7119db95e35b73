using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>A user's untagged time of the days from <see cref="From"/> to <see cref="To"/>, which start at the shift hour.</summary>
public record GetUntaggedTimeQuery(Date From, Date To, DayStartShift DayStartShift, int UserId);
