namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <param name="DayOfWeek">0 is Sunday, as <see cref="System.DayOfWeek"/>.</param>
public record Day(int DayOfWeek, TrackingEnabledDto[] TrackingEnabled);
