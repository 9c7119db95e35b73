namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    /// <summary>A Windows account by DOMAIN\name or name; null when there is none.</summary>
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityId);

    Task<string> GetDisplayNameAsync(string securityId, TimeSpan timeout, CancellationToken cancellationToken);
}
