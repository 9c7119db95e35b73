/*
 * Request and response for checking a password against the policy, without changing anything.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class ValidatePasswordModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ValidatePasswordResponseModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
