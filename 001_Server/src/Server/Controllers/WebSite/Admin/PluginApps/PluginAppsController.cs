/*
 * Exposes plugin connection data and a tag refresh under the ui-api/pluginapps route through two
 * controllers. One returns connections from ConnectionRegistry, either for the current user or as
 * the admin configuration. The other asks TagSourceService to update plugin tags.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.TagSources;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps;

[Route("ui-api/pluginapps")]
public class PluginAppsController : Controller
{
    private readonly ConnectionRegistry _connectionRegistry;

    public PluginAppsController(ConnectionRegistry connectionRegistry)
    {
        _connectionRegistry = connectionRegistry;
    }

    [Authorize]
    [Route("user")]
    public async Task<Connection[]> GetAllForUser()
    {
        return await _connectionRegistry.GetMyConnections();
    }

    [Authorize]
    [Route("admin")]
    public async Task<Connection[]> GetAllForAdmin()
    {
        return await _connectionRegistry.GetConnectionsConfiguration();
    }
}

[Route("ui-api/pluginapps")]
public class UserPluginAppsController : Controller
{
    private readonly TagSourceService _tagSourceReader;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public UserPluginAppsController(TagSourceService tagSourceReader, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _tagSourceReader = tagSourceReader;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [Route("update")]
    public async Task UpdatePluginTagsAdmin(CancellationToken cancellationToken)
    {
        // Returns early without updating when the caller's token passes the ModifyNotAllowed
        // check, so such callers get a success response with no work done.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return;
        }

        // The request's cancellation token is passed through to the update.
        await _tagSourceReader.UpdateAsync(cancellationToken);
    }
}
