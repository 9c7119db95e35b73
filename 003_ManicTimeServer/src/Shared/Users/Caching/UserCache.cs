namespace Oblatix.ManicTime.Shared.Users.Caching;

/// <summary>The users that are not deleted, in memory; the user database refreshes it on every change.</summary>
public class UserCache
{
    private ServerUser[] _users = Array.Empty<ServerUser>();

    public ServerUser[] Users => _users;

    public ServerUser GetByUserKey(string userKey)
    {
        return _users.FirstOrDefault(u => string.Equals(u.UserKey, userKey, StringComparison.OrdinalIgnoreCase));
    }

    public void Set(IEnumerable<ServerUser> users)
    {
        _users = users.Where(u => !u.Deleted).OrderBy(u => u.UserId).ToArray();
    }
}
