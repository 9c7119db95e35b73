/*
 * Collects one write's changes in call order. Create numbers new entities on from the timeline's
 * last entity id, so with LastEntityId 5 two Creates get 6 and 7. Update and Delete keep the
 * caller's id.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>Collects the changes of one write to a timeline, giving new entities the timeline's next ids.</summary>
public class ChangeLogBuilder
{
    private readonly List<Change> _changes = new();
    private int _lastEntityId;

    public ChangeLogBuilder(Timeline timeline)
    {
        // Without a public change log the count starts at 0, so the first created entity gets id
        // 1.
        _lastEntityId = timeline.PublicChangeLog?.LastEntityId ?? 0;
    }

    public IReadOnlyList<Change> Changes => _changes;

    public Change Create(string entityType, EntityValues values) => Add(new Change(entityType, ++_lastEntityId, values));

    public Change Update(string entityType, int entityId, EntityValues values) => Add(new Change(entityType, entityId, values));

    public Change Delete(string entityType, int entityId) => Add(new Change(entityType, entityId, null));

    private Change Add(Change change)
    {
        _changes.Add(change);
        return change;
    }
}
