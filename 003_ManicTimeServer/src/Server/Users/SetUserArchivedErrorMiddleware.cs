/*
 * Lets the rest of the pipeline run, then checks the result. If the response is still unsent,
 * carries status 403, and belongs to an archived user, it throws an OperationValidationException
 * with the UserArchived error code. This replaces the plain 403.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public class SetUserArchivedErrorMiddleware
    {
        readonly RequestDelegate _next;

        public SetUserArchivedErrorMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUserAccessor userAccessor)
        {
            await _next(context);

            var response = context.Response;

            // Once the response has started, its status can't be replaced, so the exception is
            // thrown only before that.
            if (response != null && !response.HasStarted && response.StatusCode == 403)
            {
                if (userAccessor != null && userAccessor.HasValue)
                {
                    var user = userAccessor.User;

                    // Users with any other status, and anonymous requests, keep the original 403.
                    if (user != null && (ServerUserStatus)user.ActiveStatus == ServerUserStatus.Archived)
                        throw new OperationValidationException("User is archived", ArchivedUserErrorCodes.UserArchived);
                }
            }
        }
    }
}
