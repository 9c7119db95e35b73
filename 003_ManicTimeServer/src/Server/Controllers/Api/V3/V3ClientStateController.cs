using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.ClientEnvironmentHandling;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>The state a desktop client reports of its environment (its running stopwatch, or none), kept in memory for an hour.</summary>
[Route("api/clientState"), Authorize]
public class V3ClientStateController : Controller
{
    private readonly ClientStateControllerHelper _clientStateControllerHelper;
    private readonly ClientStateContainer _clientStateContainer;
    private readonly IUserAccessor _userAccessor;

    public V3ClientStateController(ClientStateControllerHelper clientStateControllerHelper, ClientStateContainer clientStateContainer, IUserAccessor userAccessor)
    {
        _clientStateControllerHelper = clientStateControllerHelper;
        _clientStateContainer = clientStateContainer;
        _userAccessor = userAccessor;
    }

    [HttpPost, ApiVersion(3)]
    public IActionResult Post([FromBody] StopwatchStateResource stopwatchState)
    {
        var environment = HttpContext.GetClientEnvironment();
        if (environment == null)
            return BadRequest("Missing environment.");
        _clientStateControllerHelper.SetClientStateContainer(stopwatchState, environment);
        return NoContent();
    }

    /// <summary>The caller's own state of an environment (by default the one the request comes from); 204 when there is none.</summary>
    [HttpGet, ApiVersion(3)]
    public IActionResult Get(string environmentId)
    {
        var clientState = _clientStateContainer.Get(_userAccessor.User.UserId, environmentId ?? HttpContext.GetClientEnvironment()?.EnvironmentId);
        return clientState?.StopwatchState == null ? NoContent() : Ok(clientState.StopwatchState);
    }
}
