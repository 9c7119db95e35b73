namespace Oblatix.ManicTime.Server.Users;

/// <summary>Where a user comes from: a sign-in of this server, a Windows account, a test header.</summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
