namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <param name="From">Time of day, hh:mm.</param>
/// <param name="To">Time of day, hh:mm.</param>
public record TrackingEnabledDto(string From, string To);
