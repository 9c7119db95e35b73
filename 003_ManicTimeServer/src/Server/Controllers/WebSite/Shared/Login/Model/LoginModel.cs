/*
 * Request body for login: the credentials and the remember-me flag that sets cookie persistence.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class LoginViewModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
    }
}
