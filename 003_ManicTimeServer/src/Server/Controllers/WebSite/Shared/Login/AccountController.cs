/*
 * Handles the HTTP endpoints under ui-api/account: changing a password, logging in, logging out,
 * requesting a reset mail, and setting a password from a secret. Every endpoint except logout and
 * validatePassword first asks AccountControllerService.IsForbidden and answers 403 when it returns
 * true. Passwords are checked against stored hashes with PasswordHasher and against the password
 * policy with PasswordValidator. User changes go through IUserService. Each successful password
 * flow ends by signing the user in again through AccountControllerService.SignInAsync, putting the
 * hash of the returned user's cookie secret into the new cookie.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Shared;


namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login
{
    [Route("ui-api/account")]
    public class AccountController : Controller
    {
        private readonly AccountControllerService _accountControllerService;
        private readonly IUserService _userService;
        private readonly TokenGenerator _tokenGenerator;
        private readonly PasswordHasher _passwordHasher;
        private readonly Server.PasswordPolicy.PasswordValidator _passwordValidator;
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly Mailer _mailer;

        public AccountController(
            AccountControllerService accountControllerService,
            IUserService userService,
            TokenGenerator tokenGenerator,
            PasswordHasher passwordHasher,
            Server.PasswordPolicy.PasswordValidator passwordValidator,
            IUserAccessor userAccessor,
            IUserDatabase userDatabase,
            Mailer mailer)
        {
            _accountControllerService = accountControllerService;
            _userService = userService;
            _tokenGenerator = tokenGenerator;
            _passwordHasher = passwordHasher;
            _passwordValidator = passwordValidator;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _mailer = mailer;
        }

        [HttpPost]
        [Authorize]
        [Route("changePassword")]
        public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordModel changePasswordModel)
        {
            // ManicTime server controlled password change may happen only when demoMode is not active and authenticationType is ManicTime
            if (_accountControllerService.IsForbidden())
            {
                return new StatusCodeResult(StatusCodes.Status403Forbidden); // Forbidden
            }


            // A null, empty or mismatched confirmation returns a plain 400, with no details,
            // before any policy or hash checks run.
            if (!_accountControllerService.ValidatePasswordAndPasswordConfirm(changePasswordModel.Password, changePasswordModel.ConfirmPassword))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest); // Bad Request
            }

            // The current username is passed to the validator alongside the new password as extra
            // input for the policy check.
            var validatePasswordResult = _passwordValidator.Validate(changePasswordModel.Password, new string[] {_userAccessor.User.Username});

            // Both checks run before either result is used, so the response can report the
            // old-password result and the policy result together.
            var isValidOldPassword = _passwordHasher.VerifyHashedPassword(_userAccessor.User.Password, changePasswordModel.OldPassword);

            if (!validatePasswordResult.Success || !isValidOldPassword)
            {
                // Failures return a normal object result rather than an error status; the client
                // reads the two flags and the policy message to see what failed.
                return new ObjectResult(new ChangePasswordResponseModel
                {
                    OldPasswordSuccess = isValidOldPassword,
                    PasswordSuccess = validatePasswordResult.Success,
                    PasswordValidationMessage = validatePasswordResult.Message
                });
            }

            // Reads the current cookie so the new sign-in keeps the same persistence; a session
            // signed in with remember-me stays persistent.
            var currentCookieResult = await HttpContext.AuthenticateAsync(ServerAuthenticationSchemes.Cookies);

            var isCurrentCookiePersistent = currentCookieResult.Properties.IsPersistent;

            var user = _userAccessor.User;

            // Builds the user with the new password and two freshly generated tokens; the last two
            // arguments are passed as null.
            var serverUser = await _userService.ResetPasswordHardAsync(new ManicTimeUser(user.Username, user.DisplayName, changePasswordModel.Password, this._tokenGenerator.Generate(),
                this._tokenGenerator.Generate(), null!, null!), CancellationToken.None);

            // Signs in again with the cookie secret returned by the service, so the cookie's hash
            // claim comes from the user as it is after the change.
            await _accountControllerService.SignInAsync(
                rememberMe: isCurrentCookiePersistent,
                serverUser.UserKey,
                serverUser.DisplayName,
                CookieSecretHasher.Hash(serverUser.CookieSecret)
                );

            return new ObjectResult(null);
        }

        [HttpPost]
        [Route("login")]
        public async Task<IActionResult> Login([FromBody] LoginViewModel loginModel, CancellationToken cancellationToken)
        {
            if (_accountControllerService.IsForbidden())
                return new StatusCodeResult(StatusCodes.Status403Forbidden);

            // A missing username becomes an empty string before the user lookup.
            var user = await _userService.GetAsync(_userService.CreateUserSource(loginModel.Username ?? ""), cancellationToken);
            // Missing, deleted and locked users (LockSecret set) and wrong passwords all get the
            // same 401, so the response does not say which check failed.
            if (user == null || user.Deleted || user.LockSecret != null || !_passwordHasher.VerifyHashedPassword(user.Password, loginModel.Password))
                return Unauthorized();

            await _accountControllerService.SignInAsync(loginModel.RememberMe, user.UserKey, user.DisplayName, CookieSecretHasher.Hash(user.CookieSecret));
            return new ObjectResult(null);
        }

        [HttpPost]
        [Route("logout")]
        public async Task<IActionResult> Logout()
        {
            // Only the cookie scheme is signed out, and this endpoint does not call IsForbidden.
            await HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
            return new ObjectResult(null);
        }

        [HttpPost]
        [Route("forgotPassword")]
        public async Task<IActionResult> ForgotPassword([FromBody] ResetPasswordModel resetPasswordModel, CancellationToken cancellationToken)
        {
            if (_accountControllerService.IsForbidden())
                return new StatusCodeResult(StatusCodes.Status403Forbidden);

            // The e-mail is passed as the username, together with a fresh token in the last
            // argument and the local-time reset date.
            var user = new ManicTimeUser(resetPasswordModel.Email, null, null, null, null, null, _tokenGenerator.Generate()) { PasswordResetDate = DateTime.Now };
            // The mail is sent only when the service returns a user. It uses that user's username
            // but the secret generated here, not one read back from serverUser.
            if (await _userService.ForgetPasswordAsync(user, cancellationToken) is { } serverUser)
                await _mailer.SendPasswordResetMailForForgottenPasswordAsync(serverUser.Username, user.PasswordResetSecret, cancellationToken);
            // The same empty result is returned whether or not a user matched.
            return new ObjectResult(null);
        }

        [HttpPost]
        [Route("setPassword")]
        public async Task<IActionResult> SetPassword(string secret, [FromBody] SetPasswordModel setPasswordModel, CancellationToken cancellationToken)
        {
            if (_accountControllerService.IsForbidden())
                return new StatusCodeResult(StatusCodes.Status403Forbidden);

            // A missing secret is encrypted as an empty string. The encrypted form is then
            // compared with the stored LockSecret and PasswordResetSecret values.
            var encryptedSecret = EncryptionHelper.Encrypt(secret ?? "");
            // Loads every user and keeps the first ManicTime-type user whose lock secret or reset
            // secret matches.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken))
                .FirstOrDefault(u => u.UserType == "ManicTime" && (u.LockSecret == encryptedSecret || u.PasswordResetSecret == encryptedSecret));
            if (user == null)
                return NotFound();
            if (!_accountControllerService.ValidateSetPasswordModelAsync(setPasswordModel, user.Username))
                return new StatusCodeResult(StatusCodes.Status400BadRequest);

            // A match on LockSecret means the account is being activated; a match on
            // PasswordResetSecret means the password is being reset.
            var isActivation = user.LockSecret == encryptedSecret;
            // The plain secret goes into the lock-secret slot for an activation or the
            // reset-secret slot for a reset, and the other slot gets null.
            var manicTimeUser = new ManicTimeUser(user.Username, user.DisplayName, setPasswordModel.Password, _tokenGenerator.Generate(), _tokenGenerator.Generate(),
                isActivation ? secret : null, isActivation ? null : secret);
            var serverUser = isActivation
                ? await _userService.UnlockUserAsync(manicTimeUser, cancellationToken)
                : await _userService.ResetPasswordAsync(manicTimeUser, cancellationToken);

            // Signs in with rememberMe false, so the cookie uses the configured session duration.
            await _accountControllerService.SignInAsync(false, serverUser.UserKey, serverUser.DisplayName, CookieSecretHasher.Hash(serverUser.CookieSecret));
            return new ObjectResult(null);
        }

        [HttpPost]
        [Route("validatePassword")]
        public ValidatePasswordResponseModel ValidatePassword([FromBody] ValidatePasswordModel validatePasswordModel)
        {
            // Calls the validator with the username itself rather than an array of usernames, and
            // returns the policy result without changing anything.
            var result = _passwordValidator.Validate(validatePasswordModel.Password, validatePasswordModel.Username);
            return new ValidatePasswordResponseModel { Success = result.Success, Message = result.Message };
        }
    }
}
