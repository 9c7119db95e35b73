namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// Changes of a timeline. Posted: the changes to add, and the last change the client has read (a post over a later
/// change is refused). Read back: the changes after a change id, and the timeline's last change id.
/// </summary>
public class V3ChangesResource
{
    public string TimelineKey { get; set; }

    public string LastChangeId { get; set; }

    public V3ChangeResource[] Changes { get; set; }
}
