namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>How the day view selects time: which timeline a selection follows and the minutes it snaps to.</summary>
public class DayViewSettings
{
    public TimelineSelectionType TimelineSelectionType { get; set; }

    public int TimeSnapInMinutes { get; set; }
}
