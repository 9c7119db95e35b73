namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>What a selection in the day view takes: the untagged time.</summary>
public enum TimelineSelectionType
{
    Untagged
}
