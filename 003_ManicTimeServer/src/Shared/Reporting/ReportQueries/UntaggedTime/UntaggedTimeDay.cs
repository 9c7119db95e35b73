using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>The times of a day a user's computers were active and no tag of the user covers, in the day's order.</summary>
public record UntaggedTimeDay(DateOnly Date, TimeOnlyInterval[] UntaggedTimes);
