namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// API v2 activities with their groups: what a device publishes to activityUpdates (new or changed entities by the
/// device's ids, and the ids of activities it deleted) and what activities reads back.
/// </summary>
public class ActivitiesResource
{
    public UpdateStateResource UpdateState { get; set; }

    public FolderResource[] Folders { get; set; }

    public GroupResource[] Groups { get; set; }

    public GroupListResource[] GroupLists { get; set; }

    public ActivityResource[] Activities { get; set; }

    public string[] DeletedActivityIds { get; set; }

    public LinkResource[] Links { get; set; }
}
