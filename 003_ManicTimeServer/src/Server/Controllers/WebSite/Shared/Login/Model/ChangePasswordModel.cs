/*
 * Request body for changing a password (old, new and confirmation) and the response with the
 * old-password flag, the policy flag and the policy message.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class ChangePasswordModel
    {
        public string OldPassword { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
    }

    public class ChangePasswordResponseModel
    {
        public bool OldPasswordSuccess { get; set; }
        public bool PasswordSuccess { get; set; }
        public string PasswordValidationMessage { get; set; }
    }
}
