namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login;

/// <summary>What a set-password link does: activate an invited user, or reset a forgotten password.</summary>
public enum SetPasswordType
{
    CreatePassword,
    ResetPassword
}
