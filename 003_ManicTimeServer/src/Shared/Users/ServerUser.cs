namespace Oblatix.ManicTime.Shared.Users;

/// <summary>A user of the server, as the Core database keeps it.</summary>
public record ServerUser
{
    public int UserId { get; init; }

    /// <summary>"ManicTime" (a user name and password of this server), "Windows" or "OpenIdConnect".</summary>
    public string UserType { get; init; }

    /// <summary>Names the user within its type: the lower-case user name, or a Windows SID.</summary>
    public string UserKey { get; init; }

    public string Username { get; init; }

    public string DisplayName { get; init; }
}
