namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Events;

/// <summary>Why a screenshot is deleted: a user deleted it, or the time it shows was deleted from a timeline or tagged anew.</summary>
public enum ScreenshotDeleteReason
{
    UserDelete,
    TimelineDelete,
    TagChanged
}
