using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Who a request or task runs as: the user, what it may do, and its settings scopes.</summary>
public class UserContext
{
    public UserContext(ServerUser user, AuthorizationToken authorizationToken, SettingsScope[] settingsScopes)
    {
        User = user;
        AuthorizationToken = authorizationToken;
        SettingsScopes = settingsScopes;
    }

    public ServerUser User { get; }

    public AuthorizationToken AuthorizationToken { get; }

    public SettingsScope[] SettingsScopes { get; }
}
