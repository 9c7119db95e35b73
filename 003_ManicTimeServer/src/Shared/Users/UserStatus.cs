namespace Oblatix.ManicTime.Shared.Users;

/// <summary>ServerUser.ActiveStatus values under their older names.</summary>
public static class UserStatus
{
    public const int Locked = (int)ServerUserStatus.Archived;

    public const int Archived = (int)ServerUserStatus.Archived;
}
