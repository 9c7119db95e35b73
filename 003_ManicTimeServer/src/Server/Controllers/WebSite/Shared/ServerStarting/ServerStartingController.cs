/*
 * Lets a client poll the server's startup progress: a GET on serverStarting/getState wraps the
 * current StartupServicesState in a small model.
 */
using Oblatix.ManicTime.Server.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.ServerStarting;

[Route("serverStarting")]
public class ServerStartingController : Controller
{
    private readonly StartupServicesStateAccessor _startupServicesStateAccessor;

    public ServerStartingController(StartupServicesStateAccessor startupServicesStateAccessor)
    {
        _startupServicesStateAccessor = startupServicesStateAccessor;
    }

    [Route("getState")]
    [HttpGet]
    public ServerStartingStateModel GetState()
    {
        // Reads the accessor's State on every call, so each poll reflects the value at that
        // moment.
        return new ServerStartingStateModel(_startupServicesStateAccessor.State);
    }
}

public record ServerStartingStateModel(StartupServicesState State);
