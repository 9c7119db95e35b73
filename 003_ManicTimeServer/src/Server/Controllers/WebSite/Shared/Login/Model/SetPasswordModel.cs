/*
 * Request body for setting a password from a secret: the password and its confirmation.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;

public record SetPasswordModel(string Password, string ConfirmPassword);
