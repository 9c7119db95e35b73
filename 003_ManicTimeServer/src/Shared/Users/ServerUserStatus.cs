namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserStatus
{
    Enabled = 1,
    Suspended = 2,
    PasswordResetRequested = 3,
    /// <summary>Over the licence's seats: may sign in and administer, but trackers can't send data.</summary>
    Archived = 4,
    PasswordResetFailed = 5
}
