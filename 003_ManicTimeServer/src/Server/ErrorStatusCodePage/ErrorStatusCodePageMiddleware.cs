/*
 * Middleware that, after the rest of the pipeline has run, fills an untouched error response with
 * an HTML page. For a status from 400 to 599 with nothing written or set, it replaces the
 * template's {statusCode} and {statusCodeName} placeholders, sets the content type and length,
 * logs a warning, and writes the page.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage;

public class ErrorStatusCodePageMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ErrorStatusCodePageMiddleware> _logger;


    public ErrorStatusCodePageMiddleware(RequestDelegate next, ILogger<ErrorStatusCodePageMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        await _next(context);

        if (HasResponseStarted(context.Response) || !IsErrorStatusCode(context.Response))
        {
            return;
        }

        int statusCode = context.Response.StatusCode;
        // Example: 404 gives "NotFound", while a code without an HttpStatusCode member, such as
        // 499, falls back to "Error".
        string statusCodeName = Enum.GetName(typeof(HttpStatusCode), statusCode) ?? "Error";
        string responseContent = ErrorStatusCodePageResources.Error
            .Replace("{statusCode}", statusCode.ToString(CultureInfo.InvariantCulture))
            .Replace("{statusCodeName}", statusCodeName);

        context.Response.ContentType = "text/html";
        // The length is counted in UTF-8 bytes, not characters, to match the encoding WriteAsync
        // uses below.
        context.Response.ContentLength = Encoding.UTF8.GetByteCount(responseContent);

        _logger.LogWarning("{StatusCode} {StatusCodeName} for {Path}", statusCode, statusCodeName, context.Request.Path);

        await context.Response.WriteAsync(responseContent, Encoding.UTF8);
    }
        
    private bool HasResponseStarted(HttpResponse response)
    {
        // A handler that has set a length or content type counts as started even before writing,
        // so its chosen error body is left alone.
        return response.HasStarted || response.ContentLength != null || string.IsNullOrEmpty(response.ContentType) == false;
    }

    private bool IsErrorStatusCode(HttpResponse response)
    {
        int status = response.StatusCode;
        // Only 4xx and 5xx codes get the page; for example, 399 and 600 are skipped.
        return status >= 400 && status < 600;
    }
}
