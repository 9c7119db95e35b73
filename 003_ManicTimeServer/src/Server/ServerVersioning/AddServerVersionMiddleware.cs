/*
 * Adds environment headers to every response before passing the request on: the application name
 * and version, the environment id when settings provide one, and two server version headers for
 * API version 2 requests. The application string and environment id are cached in fields and
 * rebuilt whenever SystemInfo.Current is replaced by a different object.
 */
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.ServerVersioning;

public class AddServerVersionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly GlobalAppSettings _globalAppSettings;
    private SystemInfo _currentSystemInfo;
    private string _environmentId;
    private string _application;

    public AddServerVersionMiddleware(RequestDelegate next, GlobalAppSettings globalAppSettings)
    {
        _next = next;
        _globalAppSettings = globalAppSettings;
    }

    public async Task Invoke(HttpContext context, IWebRequest request)
    {
        if (!ReferenceEquals(_currentSystemInfo, SystemInfo.Current))
        {
            _currentSystemInfo = SystemInfo.Current;
            _application = null;
            _environmentId = null;
        }

        // A null environment id is looked up again on each request until settings return one, and
        // until then the header is left out.
        if(_environmentId == null)
            _environmentId = _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId();

        if(_application == null)
            _application = $"{SystemInfo.Current.ApplicationName};{SystemInfo.Current.ApplicationVersion}";

        context.Response.Headers.Add("ManicTime-Env-Application", _application);

        if (_environmentId != null)
            context.Response.Headers.Add("ManicTime-Env-EnvironmentId", _environmentId);

        if (request.ApiVersion == 2)
        {
            context.Response.Headers["ManicTime-Server-Version"] = SystemInfo.Current.ApplicationVersionString;
            context.Response.Headers["Server-Version"] = SystemInfo.Current.ApplicationVersionString;
        }

        await _next.Invoke(context);
    }
}
