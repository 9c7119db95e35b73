namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>How durations are shown: 1:30 or 1.5.</summary>
public enum TimeSpanFormat
{
    HoursMinutes,
    Decimal
}
