using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login.Model;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Authentication;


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

        public AccountController(
            AccountControllerService accountControllerService,
            IUserService userService,
            TokenGenerator tokenGenerator,
            PasswordHasher passwordHasher,
            Server.PasswordPolicy.PasswordValidator passwordValidator,
            IUserAccessor userAccessor)
        {
            _accountControllerService = accountControllerService;
            _userService = userService;
            _tokenGenerator = tokenGenerator;
            _passwordHasher = passwordHasher;
            _passwordValidator = passwordValidator;
            _userAccessor = userAccessor;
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


            if (!_accountControllerService.ValidatePasswordAndPasswordConfirm(changePasswordModel.Password, changePasswordModel.ConfirmPassword))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest); // Bad Request
            }

            var validatePasswordResult = _passwordValidator.Validate(changePasswordModel.Password, new string[] {_userAccessor.User.Username});

            var isValidOldPassword = _passwordHasher.VerifyHashedPassword(_userAccessor.User.Password, changePasswordModel.OldPassword);

            if (!validatePasswordResult.Success || !isValidOldPassword)
            {
                return new ObjectResult(new ChangePasswordResponseModel
                {
                    OldPasswordSuccess = isValidOldPassword,
                    PasswordSuccess = validatePasswordResult.Success,
                    PasswordValidationMessage = validatePasswordResult.Message
                });
            }

            var currentCookieResult = await HttpContext.AuthenticateAsync(ServerAuthenticationSchemes.Cookies);

            var isCurrentCookiePersistent = currentCookieResult.Properties.IsPersistent;

            var user = _userAccessor.User;

            var serverUser = await _userService.ResetPasswordHardAsync(new ManicTimeUser(user.Username, user.DisplayName, changePasswordModel.Password, this._tokenGenerator.Generate(),
                this._tokenGenerator.Generate(), null!, null!), CancellationToken.None);

            await _accountControllerService.SignInAsync(
                rememberMe: isCurrentCookiePersistent,
                serverUser.UserKey,
                serverUser.DisplayName,
                CookieSecretHasher.Hash(serverUser.CookieSecret)
                );

            return new ObjectResult(null);
        }
    }
}
