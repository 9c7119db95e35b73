namespace Oblatix.ManicTime.Server.Security;

/// <summary>The authentication type's way of making a server administrator.</summary>
public interface ISecurityService
{
    Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, CancellationToken cancellationToken);
}
