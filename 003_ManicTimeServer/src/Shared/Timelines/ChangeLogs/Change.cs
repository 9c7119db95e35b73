namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// One entry of a timeline's change log: the entity's values after the change, or null when the change deleted it.
/// <see cref="ChangeId"/> is given when the change is stored.
/// </summary>
public record Change(string EntityType, int EntityId, EntityValues Values)
{
    public RandomSequence ChangeId { get; init; }

    public bool IsDelete => Values == null;
}
