/*
 * Rejects a request with status 412 when its Min-Server-Version header names a version above the
 * running application's. Requests without the header pass straight through.
 */
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ServerVersioning;

public class MinServerVersionCheckMiddleware
{
    private readonly RequestDelegate _next;

    public MinServerVersionCheckMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        string minVersionString = context.Request.Headers["Min-Server-Version"];

        // For example, a server at 5.2 passes a header of "5.1" but answers 412 to "6.0". A
        // malformed value makes the Version constructor throw.
        if (string.IsNullOrEmpty(minVersionString) || SystemInfo.Current.ApplicationVersion >= new Version(minVersionString))
        {
            await _next.Invoke(context);
        }
        else
        {
            context.Response.StatusCode = 412;
            await context.Response.WriteAsync("Precondition failed: Min-Server-Version");
        }
    }
}
