namespace Oblatix.ManicTime.Server.Users;

/// <summary>What an administrator may do to a user.</summary>
public enum ServerUserOperation
{
    ResetPassword,
    Activate,
    ChangeEmail,
    NameFromAD,
    Unarchive,
    Archive,
    Rename,
    Delete
}
