namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The user types of <see cref="ServerUser.UserType"/> that sign in with their own credentials.</summary>
public static class UserAuthenticationMethod
{
    public const string ManicTime = "ManicTime";
}
