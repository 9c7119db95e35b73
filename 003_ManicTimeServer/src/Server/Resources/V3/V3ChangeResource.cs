using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// One change of a timeline's change log: an entity ("folder", "group", "groupList", "activity") and its values, or
/// its deletion. A posted change without an entity id makes a new entity.
/// </summary>
public class V3ChangeResource
{
    public string ChangeId { get; set; }

    public string EntityType { get; set; }

    public int? EntityId { get; set; }

    public JsonObject Values { get; set; }

    public bool IsDeleted { get; set; }
}
