using CyveTor.Server.Plugins.GitHub.DataAccess.Models;

namespace CyveTor.Server.Plugins.GitHub.Authentication;

/// <summary>A sign-in at GitHub under way: with which app, and whether it connects the admin account or a user's own.</summary>
public class AuthenticationSession
{
    public AuthenticationSession(Configuration configuration, bool isAdminSession)
    {
        Configuration = configuration;
        IsAdminSession = isAdminSession;
    }

    public Configuration Configuration { get; }

    public bool IsAdminSession { get; }
}
