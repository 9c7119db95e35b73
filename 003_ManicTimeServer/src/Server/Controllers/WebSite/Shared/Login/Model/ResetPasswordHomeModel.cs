/*
 * View model holding a mailing flag stored as an integer.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class ResetPasswordHomeModel
    {
        public int MailingEnabled { get; set; }
    }
}
