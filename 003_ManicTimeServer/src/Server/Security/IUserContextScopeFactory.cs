namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Use the result in a using block so the context also ends on exceptions.
/// </summary>
public interface IUserContextScopeFactory
{
    /// <summary>Runs the rest of the flow as the context's user, until disposed.</summary>
    IDisposable Create(UserContext userContext);
}
