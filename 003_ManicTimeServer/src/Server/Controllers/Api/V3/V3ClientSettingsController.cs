using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>
/// The settings a desktop client runs with: the global client settings merged with the user's profile, with their
/// ETag; a client whose copy is current (If-None-Match) gets 304.
/// </summary>
[Route("api/clientSettings"), Authorize]
public class V3ClientSettingsController : Controller
{
    private readonly ClientSettingsCache _clientSettingsCache;
    private readonly IUserAccessor _userAccessor;

    public V3ClientSettingsController(ClientSettingsCache clientSettingsCache, IUserAccessor userAccessor)
    {
        _clientSettingsCache = clientSettingsCache;
        _userAccessor = userAccessor;
    }

    [HttpGet, ApiVersion(3)]
    public IActionResult Get()
    {
        var content = _clientSettingsCache.Get(_userAccessor.User.UserId);
        Response.Headers.ETag = content.Etag;
        if (Request.Headers.IfNoneMatch == content.Etag)
            return StatusCode(StatusCodes.Status304NotModified);
        return Content(content.Content ?? "{}", "application/json");
    }
}
