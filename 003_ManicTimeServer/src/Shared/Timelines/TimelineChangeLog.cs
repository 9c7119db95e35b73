namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The state of a timeline's change log: its last change and the last entity id it gave.</summary>
public class TimelineChangeLog
{
    public RandomSequence LastChangeId { get; set; }

    public int LastEntityId { get; set; }
}
