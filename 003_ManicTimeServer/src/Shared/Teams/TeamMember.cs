namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>A user in a team, or one device of a user ("userId;environmentId").</summary>
public record TeamMember(int UserId, string EnvironmentId = null)
{
    public static TeamMember Parse(string value)
    {
        var parts = value.Split(';');
        return new TeamMember(int.Parse(parts[0]), parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null);
    }
}
