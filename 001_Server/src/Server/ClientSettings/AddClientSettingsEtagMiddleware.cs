/*
 * For signed-in users whose Accept header asks for the v3 JSON media type, adds a client-settings
 * ETag header taken from the shared ClientSettingsCache, then always passes the request on to the
 * next middleware.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.ClientSettings
{
    public class AddClientSettingsEtagMiddleware
    {
        readonly RequestDelegate _next;
        readonly ClientSettingsCache _clientSettingsCache;

        public AddClientSettingsEtagMiddleware(RequestDelegate next, ClientSettingsCache clientSettingsCache)
        {
            _next = next;
            _clientSettingsCache = clientSettingsCache;
        }

        public async Task Invoke(HttpContext context, IUserAccessor userAccessor)
        {
            if (userAccessor.HasValue)
            {
                // Compares the whole header value exactly, so a list of media types or extra
                // parameters does not match.
                if (context.Request.Headers["Accept"].Equals("application/vnd.manictime.v3+json"))
                {
                    context.Response.Headers["ManicTime-Env-ClientSettings-ETag"] = _clientSettingsCache.Get(userAccessor.User.UserId).Etag;
                }
            }

            await _next(context);
        }
    }
}
