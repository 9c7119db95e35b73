namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId);
