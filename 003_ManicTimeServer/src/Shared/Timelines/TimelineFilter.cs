namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>Passes the timelines of a team's members, of a user, or of a user's device.</summary>
public record TimelineFilter(int? TeamId, int? UserId, string EnvironmentId);
