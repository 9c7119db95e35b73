/*
 * Request body for a forgotten-password request, carrying only the e-mail address.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class ResetPasswordModel
    {
        public string Email { get; set; }
    }
}
