namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;

/// <summary>When the first tracked activity started and the last one ended, in the devices' clock time (null: none).</summary>
public record FirstLastActiveTime(DateTime? FirstActiveTime, DateTime? LastActiveTime);
