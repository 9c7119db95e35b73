namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>Passes the timelines of a team's members, of a user, or of a user's device.</summary>
public record TimelineFilter
{
    public TimelineFilter(int? teamId = null, int? userId = null, string environmentId = null)
    {
        TeamId = teamId;
        UserId = userId;
        EnvironmentId = environmentId;
    }

    public int? TeamId { get; }

    public int? UserId { get; }

    public string EnvironmentId { get; }
}
