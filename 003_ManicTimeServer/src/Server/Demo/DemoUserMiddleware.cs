using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Demo;

/// <summary>
/// Middleware that runs every request as the first cached user, building a UserContext and wrapping
/// the rest of the pipeline in a scope created for it. A request without a valid cookie gets a new
/// principal signed in with a 24-hour, non-persistent cookie. The server role then comes from an
/// isDemoAdmin claim, or otherwise from whether a DemoUserRole header is present.
/// </summary>
public class DemoUserMiddleware
{
    private readonly RequestDelegate _next;

    public DemoUserMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, UserCache userCache, GlobalAppSettings appSettings, AuthorizationReader authorizationReader, IUserContextScopeFactory userContextScopeFactory)
    {
        UserContext userContext = await CreateUserContextAsync(context, userCache, appSettings, authorizationReader);
        using (userContextScopeFactory.Create(userContext))
        {
            await _next(context);
        }
    }

    private async Task<UserContext> CreateUserContextAsync(HttpContext context, UserCache userCache, GlobalAppSettings appSettings, AuthorizationReader authorizationReader)
    {
        // With an empty cache this throws, so every request fails until a user exists.
        var user = userCache.Users.FirstOrDefault();
        if (user == null)
        {
            throw new InvalidOperationException("No users found on server.");
        }

        var authenticateResult = await context.AuthenticateAsync(ServerAuthenticationSchemes.Cookies);
        ClaimsPrincipal? userPrincipal;
        if (authenticateResult.Succeeded == false)
        {
            // The new principal is used directly because the cookie signed in here only comes back
            // on later requests.
            userPrincipal = CreateDemoUserPrincipal(context, appSettings, user);
            await context.SignInAsync(ServerAuthenticationSchemes.Cookies, userPrincipal, new AuthenticationProperties
            {
                IsPersistent = false,
                ExpiresUtc = DateTimeOffset.UtcNow.Add(TimeSpan.FromHours(24)),
            });
        }
        else
        {
            userPrincipal = authenticateResult.Principal;
        }

        string? demoIsAdmin = userPrincipal?.Claims.FirstOrDefault(a => a.Type == "isDemoAdmin")?.Value;
        ServerRole role;
        // Only the exact value "1" grants Administrator.
        if (demoIsAdmin == "1")
        {
            role = ServerRole.Administrator;
        }
        else
        {
            // The indexer gives null only when the header is absent. That case yields
            // AnonymousAdmin, while any value, even an empty one, yields AnonymousRegular.
            string demoUserRole = context.Request.Headers["DemoUserRole"];
            role = demoUserRole == null ? ServerRole.AnonymousAdmin : ServerRole.AnonymousRegular;
        }

        var authorizationGrant = await authorizationReader.CreateAuthorizationTokenAsync(role.ServerRoleId, default);
        var settingsScopes = SettingsScopesFactory.Create(user.UserId);
        var userContext = new UserContext(user, authorizationGrant, settingsScopes);
        return userContext;
    }

    private ClaimsPrincipal CreateDemoUserPrincipal(HttpContext context, GlobalAppSettings appSettings, Oblatix.ManicTime.Shared.Users.ServerUser user)
    {
        // Claims are produced lazily and read when ClaimsIdentity enumerates them in its
        // constructor.
        IEnumerable<Claim> Create()
        {
            yield return new Claim(ClaimTypes.NameIdentifier, user.UserKey);
            yield return new Claim(ClaimTypes.Name, user.DisplayName);
            yield return new Claim(ClaimTypes.Hash, TripleDesCipher.Decrypt(user.CookieSecret!));
            // The admin claim is added only when the query key is present and its value equals the
            // demo.adminKey setting.
            if (context.Request.Query.ContainsKey("demoAdminKey") && context.Request.Query["demoAdminKey"] == appSettings.GetSnapshot().Get<string>("demo.adminKey"))
            {
                // Because the claim is stored in the cookie, admin status lasts for the cookie's
                // lifetime without the query key on later requests.
                yield return new Claim("isDemoAdmin", "1");
            }
        }

        var identity = new ClaimsIdentity(Create(), "Cookie");
        var userPrincipal = new ClaimsPrincipal(identity);
        return userPrincipal;
    }
}
