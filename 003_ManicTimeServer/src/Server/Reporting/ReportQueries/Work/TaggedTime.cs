using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>A tag activity: its time and its single tags.</summary>
public record TaggedTime(Interval<DateTimeSeconds> Time, string[] Tags);
