namespace Oblatix.ManicTime.Shared.Users.Caching;

/// <summary>The users that are not deleted, in memory; the user database fills it on first use and on every change.</summary>
public class UserCache
{
    private ServerUser[] _users;
    private Func<Task> _load;

    public ServerUser[] Users
    {
        get
        {
            if (_users == null)
                _load?.Invoke().GetAwaiter().GetResult();
            return _users ?? Array.Empty<ServerUser>();
        }
    }

    public ServerUser GetByUserKey(string userKey)
    {
        return Users.FirstOrDefault(u => string.Equals(u.UserKey, userKey, StringComparison.OrdinalIgnoreCase));
    }

    public void SetLoader(Func<Task> load) => _load = load;

    public void Set(IEnumerable<ServerUser> users)
    {
        _users = users.Where(u => !u.Deleted).OrderBy(u => u.UserId).ToArray();
    }
}
