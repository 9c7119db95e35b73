/*
 * Holds the shared steps of the account controller: cookie sign-in with a claims principal, the
 * check for whether password flows are forbidden, and the password confirmation checks.
 * SignInAsync takes the current HttpContext from IHttpContextAccessor and chooses the cookie
 * expiry from the remember-me flag and global app settings.
 */
using System.Security.Claims;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Login;

public class AccountControllerService
{
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly PasswordPolicy.PasswordValidator _passwordValidator;

    public AccountControllerService(IGlobalAppSettingsSnapshot appSettingsSnapshot,
        IHttpContextAccessor httpContextAccessor, PasswordPolicy.PasswordValidator passwordValidator)
    {
        _appSettingsSnapshot = appSettingsSnapshot;
        _httpContextAccessor = httpContextAccessor;
        _passwordValidator = passwordValidator;
    }

    public async Task SignInAsync(bool rememberMe, string userKey, string displayName, string cookieSecret, bool isDemoAdmin = false)
    {
        // Sign-in needs an active request; outside one the call throws instead of signing anyone
        // in.
        if (_httpContextAccessor.HttpContext == null)
        {
            throw new InvalidOperationException("HttpContext is null");
        }

        var ctx = _httpContextAccessor.HttpContext;
        var scheme = ServerAuthenticationSchemes.Cookies;
        var principal = CreateClaimsPrincipal(userKey, displayName, cookieSecret, isDemoAdmin);
        // The persistence flag follows rememberMe, so a non-remembered cookie is not kept after
        // the browser session ends.
        var properties = new AuthenticationProperties()
            { IsPersistent = rememberMe };

        if (!rememberMe)
        {
            // The setting is in seconds; when it is unset the default is 24 hours, or 86400
            // seconds. A setting of 3600 gives an expiry one hour from Clock.Now().
            var duration = _appSettingsSnapshot.Get<int?>("web.authentication.cookieDuration");
            var defaultDuration = TimeSpan.FromHours(24);
            properties.ExpiresUtc = Clock.Now().AddSeconds(duration ?? defaultDuration.TotalSeconds);
        }
        else
        {
            // Remembered sign-ins always expire 30 days from now, whatever the configured
            // duration.
            properties.ExpiresUtc = Clock.Now().AddDays(30);
        }

        await ctx.SignInAsync(scheme, principal, properties);
    }

    public bool IsForbidden()
    {
        // ManicTime server controlled password change may happen only when demoMode is not active and authenticationType is ManicTime
        return GlobalAppSettingsExtensions.AuthenticationType(_appSettingsSnapshot) != "ManicTime" || _appSettingsSnapshot.DemoEnabled();
    }

    public bool ValidateSetPasswordModelAsync(Model.SetPasswordModel setPasswordModel, string username)
    {
        // The confirmation check runs first, and the policy validator is called only if the
        // password and its confirmation match.
        return ValidatePasswordAndPasswordConfirm(setPasswordModel.Password, setPasswordModel.ConfirmPassword) &&
               _passwordValidator.Validate(setPasswordModel.Password, new string[] { username }).Success;
    }

    public bool ValidatePasswordAndPasswordConfirm(string password, string confirmPassword)
    {
        // Returns true only when both values are non-empty and equal. For example ("abc", "abc")
        // is true, ("abc", "abd") is false, and ("", "") is false.
        return !(string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirmPassword) || password != confirmPassword);
    }

    private ClaimsPrincipal CreateClaimsPrincipal(string username, string displayName, string cookieSecret, bool isDemoAdmin)

    {
        // The userKey argument becomes the NameIdentifier claim and the cookie secret hash becomes
        // the Hash claim.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, username),
            new Claim(ClaimTypes.Name, displayName),
            new Claim(ClaimTypes.Hash, cookieSecret)

        };

        if (isDemoAdmin)
        {
            // The isDemoAdmin claim, with value "1", is added only when requested.
            claims.Add(new Claim("isDemoAdmin", "1"));
        }

        var identity = new ClaimsIdentity(claims, "Cookie");
        return new ClaimsPrincipal(identity);
    }
}
