namespace Oblatix.ManicTime.Shared.Time;

/// <summary>The hours of a day a report looks at (from 9:00 to 17:00).</summary>
public record TimeOnlyHoursInterval(TimeOnlySeconds Start, TimeOnlySeconds End);
