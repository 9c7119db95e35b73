namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server, as the Core database keeps it. Immutable: each change returns a changed copy.
/// Secrets (token, cookie, lock and reset secrets) are kept encrypted, the password as a hash.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }

    /// <summary>"ManicTime" (an e-mail and password of this server), "Windows" or "OpenIdConnect".</summary>
    public string UserType { get; init; }

    /// <summary>Names the user within its type: the e-mail, or a Windows SID.</summary>
    public string UserKey { get; init; }

    public string Username { get; init; }

    public string Name { get; init; }

    public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;

    public bool Deleted { get; init; }

    /// <summary>A <see cref="ServerUserStatus"/>.</summary>
    public int ActiveStatus { get; init; }

    public string Password { get; init; }

    public string Token { get; init; }

    public string CookieSecret { get; init; }

    /// <summary>Set while an invited or locked user has not chosen a password.</summary>
    public string LockSecret { get; init; }

    public string PasswordResetSecret { get; init; }

    public DateTime? PasswordResetDate { get; init; }

    /// <summary>Why the last activation mail failed.</summary>
    public string MailError { get; init; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string name)
    {
        return CreateNew(userType, userKey, username, name, null, null, null, null, (int)ServerUserStatus.Enabled);
    }

    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string password, string token, string cookieSecret, string lockSecret, int activeStatus)
    {
        return new ServerUser
        {
            UserType = userType,
            UserKey = userKey,
            Username = username,
            Name = name,
            Password = password,
            Token = token,
            CookieSecret = cookieSecret,
            LockSecret = lockSecret,
            ActiveStatus = activeStatus
        };
    }

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Update(string username, string displayName, string userKey) => this with { Username = username, Name = displayName, UserKey = userKey };

    public ServerUser Archive() => this with { ActiveStatus = (int)ServerUserStatus.Archived };

    public ServerUser Deactivate() => this with { ActiveStatus = (int)ServerUserStatus.Suspended };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null, MailError = null };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };
}
