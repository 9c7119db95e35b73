/*
 * Holds a user's name and username as plain settable properties.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model
{
    public class SetPasswordUser
    {
        public string Name { get; set; }
        public string Username { get; set; }
    }
}
